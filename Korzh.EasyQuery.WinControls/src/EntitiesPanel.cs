/*
 * Builds a checkbox tree from the query's data model and turns the user's checks into query
 * columns or conditions. Assigning Query or changing ShowAttributes or FilterBehavior calls
 * RefreshEntityTree, which clears the tree and refills it through the recursive
 * CoreFillEntityTree. Entities become nodes whose children are their sub-entities and attributes,
 * kept or skipped by the ShowAttributes flags and by a case-insensitive substring filter. When the
 * filter text changes, the checked attributes are first copied into checkedList so they survive
 * the rebuild and stay checked. Checking a node by hand cascades to its descendants and
 * re-evaluates its ancestors, and the bottom buttons read the checked leaf attributes through
 * GetSelectedAttrs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Resources;
using System.Reflection;
using Korzh.Utils;
using Korzh.EasyQuery;

namespace Korzh.EasyQuery.WinControls {
    ///<summary>
    /// A user control which shows a tree list of all data model entities and provides
    /// different features for selecting and checking these entities and their attributes.
    ///</summary>
    [ToolboxBitmap(typeof(EntitiesPanel))]
    public class EntitiesPanel : System.Windows.Forms.Panel {

        /// <summary>
        /// Height of the filter strip when it is shown; ShowFilter switches filterPanel between
        /// this height and 0 instead of hiding the panel.
        /// </summary>
        const int filterPanelHeight = 30;

        TreeView mainTree;
        Query query;
        Panel buttonPanel;
        Button allButton;
        Button noneButton;
        Button addColumnsButton;
        Button addConditionsButton;
        TextStorage texts;
        ToolTip toolTip;
        Panel filterPanel;
        TextBox filterTextBox;
        /// <summary>
        /// Current filter string; while it is empty, checkFilterText lets every name through.
        /// </summary>
        string filterText = "";
        ResourceManager imageResources;

        /// <summary>
        /// Snapshot of the checked attributes, taken by RefreshEntityTree(true) before the tree is
        /// cleared. It is cleared on every refresh, so it stays empty when keepSelection is false.
        /// </summary>
        EntityAttrList checkedList = new EntityAttrList();

        bool showSelectAllButton;
        bool showClearSelectionButton = true;
        bool showConditionsButton = true;
        bool showColumnsButton = true;
        bool showFilter = false;
        /// <summary>
        /// Bit flags checked with a bitwise AND: an item is shown if it is used in conditions and
        /// ConditionAttributes is set, or used in results and ColumnAttributes is set.
        /// </summary>
        ShowAttrOptions showAttributes = ShowAttrOptions.All;
        FilterOptions filterBehavior = FilterOptions.Contains;

        /// <summary>
        /// Builds the child controls in code: a filter strip docked at the top, a button strip
        /// docked at the bottom and the tree filling the rest.
        /// </summary>
        public EntitiesPanel() {
            imageResources = new ResourceManager("Korzh.EasyQuery.WinControls.EQWinImages", typeof(EntitiesPanel).Assembly);
            texts = TextResources.GetTexts(null);

            toolTip = new ToolTip();

            filterPanel = new Panel();
            this.Controls.Add(filterPanel);
            filterPanel.Height = filterPanelHeight;
            filterPanel.BorderStyle = BorderStyle.None;
            filterPanel.Dock = DockStyle.Top;

            filterTextBox = new TextBox();
            filterPanel.Controls.Add(filterTextBox);
            filterTextBox.Location = new Point(5, 5);
            filterTextBox.Height = filterPanel.Height - 10;
            // The width comes from the strip's client width at construction time; the Left and
            // Right anchors then keep the text box stretching with the strip.
            filterTextBox.Width = filterPanel.ClientSize.Width - 10;
            filterTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            filterTextBox.TextChanged += new EventHandler(filterTextBox_TextChanged);
            filterTextBox.KeyDown += new KeyEventHandler(filterTextBox_KeyDown);
            // The filter starts hidden, so the strip is collapsed to zero height rather than
            // removed. ShowFilter later only changes this height.
            if (!showFilter)
            {
                filterPanel.Height = 0;
            }

            buttonPanel = new Panel();
            this.Controls.Add(buttonPanel);
            buttonPanel.Height = 29;
            buttonPanel.BorderStyle = BorderStyle.None;
            
            allButton = new Button();
            buttonPanel.Controls.Add(allButton);
            allButton.Left = 0;
            allButton.Top = 1;
            allButton.Height = 27;
            allButton.Width = 27;
            allButton.FlatStyle = FlatStyle.Flat;
            allButton.FlatAppearance.BorderSize = 0;
            // The top-left pixel of the resource bitmap is treated as the background colour and
            // made transparent. The same is done for each of the four buttons.
            allButton.Image = (Image)imageResources.GetObject("ImgSelectAll");
            ((Bitmap)allButton.Image).MakeTransparent(((Bitmap)allButton.Image).GetPixel(0, 0));
            allButton.Click += new EventHandler(this.DoSelectAllClick);
            allButton.Visible = showSelectAllButton;
            allButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            
            noneButton = new Button();
            buttonPanel.Controls.Add(noneButton);
            noneButton.Left = 28;
            noneButton.Top = 1;
            noneButton.Height = 27;
            noneButton.Width = 27;
            noneButton.FlatStyle = FlatStyle.Flat;
            noneButton.FlatAppearance.BorderSize = 0;
            noneButton.Image = (Image) imageResources.GetObject("ImgSelectNone");
            ((Bitmap)noneButton.Image).MakeTransparent(((Bitmap)noneButton.Image).GetPixel(0, 0));
            noneButton.Click += new EventHandler(this.DoSelectNoneClick);
            noneButton.Visible = showClearSelectionButton;
            noneButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            
            addColumnsButton = new Button();
            buttonPanel.Controls.Add(addColumnsButton);
            // Places the two right-hand buttons side by side from the client width. For a width of
            // 200 the columns button spans 145–172 and the conditions button spans 173–200; the
            // Right anchor keeps them at that edge on resize.
            addColumnsButton.Left = this.ClientSize.Width - 55;
            addColumnsButton.Top = 1;
            addColumnsButton.Height = 27;
            addColumnsButton.Width = 27;
            addColumnsButton.FlatStyle = FlatStyle.Flat;
            addColumnsButton.FlatAppearance.BorderSize = 0;
            addColumnsButton.Image = (Image)imageResources.GetObject("ImgAddColumns");
            ((Bitmap)addColumnsButton.Image).MakeTransparent(((Bitmap)addColumnsButton.Image).GetPixel(0, 0));
            addColumnsButton.Click += new EventHandler(this.DoAddColumnsClick);
            addColumnsButton.Visible = showColumnsButton;
            addColumnsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            
            addConditionsButton = new Button();
            buttonPanel.Controls.Add(addConditionsButton);
            addConditionsButton.Left = this.ClientSize.Width - 27;
            addConditionsButton.Top = 1;
            addConditionsButton.Height = 27;
            addConditionsButton.Width = 27;
            addConditionsButton.FlatStyle = FlatStyle.Flat;
            addConditionsButton.FlatAppearance.BorderSize = 0;
            addConditionsButton.Image = (Image) imageResources.GetObject("ImgAddConditions");
            ((Bitmap)addConditionsButton.Image).MakeTransparent(((Bitmap)addConditionsButton.Image).GetPixel(0, 0));
            addConditionsButton.Click += new EventHandler(this.DoAddConditionsClick);
            addConditionsButton.Visible = showConditionsButton;
            addConditionsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            
            // Docked at the bottom only after all four buttons are added, positioned and anchored.
            buttonPanel.Dock = DockStyle.Bottom;

            // Dock Fill decides the tree's bounds, so the Location below has no lasting effect.
            // BringToFront puts the tree first in z-order, which WinForms docks last, so it fills
            // the space left between the top and bottom strips.
            mainTree = new TreeView();
            this.Controls.Add(mainTree);
            mainTree.Location = new Point(0, 40);
            mainTree.Dock = DockStyle.Fill;
            mainTree.ShowNodeToolTips = true;
            mainTree.BringToFront();
            
            mainTree.CheckBoxes = true;
            mainTree.BorderStyle = BorderStyle.FixedSingle;

            // All check cascading is done in DoTreeAfterCheck.
            mainTree.AfterCheck += new TreeViewEventHandler(this.DoTreeAfterCheck);
        }

        void filterTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape empties the box, which raises TextChanged and rebuilds the tree without a
            // filter.
            if (e.KeyCode == Keys.Escape)
            {
                filterTextBox.Text = "";
            }
        }

        /// <summary>
        /// Rebuilds the tree with keepSelection true, so checked attributes stay checked and stay
        /// visible whatever the filter.
        /// </summary>
        void filterTextBox_TextChanged(object sender, EventArgs e)
        {
            filterText = filterTextBox.Text;
            RefreshEntityTree(true);
            // An empty filter collapses the tree. A non-empty one expands every node so that each
            // match can be seen without clicking.
            if (filterText == string.Empty)
            {
                mainTree.CollapseAll();
            } else
            {
                mainTree.ExpandAll();
            }
            // Scrolls back to the first node after the rebuild; an empty tree is skipped because
            // Nodes[0] would throw.
            if (mainTree.Nodes.Count > 0)
            {
                mainTree.Nodes[0].EnsureVisible();
            }
        }

        /// <summary>
        /// Case-insensitive substring test done by lower-casing both strings. For example, the
        /// filter "ORD" matches "Orders". An empty filter passes everything.
        /// </summary>
        private bool checkFilterText(string nodeText)
        {
            if (filterText == "")
            {
                return true;
            }
            if (nodeText.ToLower().Contains(filterText.ToLower()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An entity passes the filter if its own name matches, if any visible attribute passes
        /// checkFilterAttribute, or if any visible sub-entity passes this same test recursively. A
        /// deep match therefore keeps every ancestor entity in the tree.
        /// </summary>
        private bool checkFilterEntity(Entity entity)
        {
            //check entity name
            if (checkFilterText(entity.Name))
            {
                return true;
            }
            //check attributes
            for (int i = 0; i < entity.Attributes.Count; i++)
            {
                // Uses the same visibility test as CoreFillEntityTree, so an attribute that would
                // not be shown can't keep its entity in the tree.
                if ((entity.Attributes[i].UseInConditions && ((showAttributes & ShowAttrOptions.ConditionAttributes) == ShowAttrOptions.ConditionAttributes))
                    || (entity.Attributes[i].UseInResult && ((showAttributes & ShowAttrOptions.ColumnAttributes) == ShowAttrOptions.ColumnAttributes)))
                {
                    if (checkFilterAttribute(entity.Attributes[i]))
                    {
                        return true;
                    }
                }
            }
            //a sub-entity
            for (int i = 0; i < entity.SubEntities.Count; i++)
            {
                if ((entity.SubEntities[i].UseInConditions && ((showAttributes & ShowAttrOptions.ConditionAttributes) == ShowAttrOptions.ConditionAttributes))
                    || (entity.SubEntities[i].UseInResult && ((showAttributes & ShowAttrOptions.ColumnAttributes) == ShowAttrOptions.ColumnAttributes)))
                {
                    if (checkFilterEntity(entity.SubEntities[i]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An attribute passes if its caption matches, if its owning entity's name matches (so
        /// every attribute of a matching entity is listed), or if it is in the checkedList snapshot
        /// (so checked attributes survive filtering).
        /// </summary>
        private bool checkFilterAttribute(EntityAttr attr)
        {
            //check captions
            if (checkFilterText(attr.Caption))
            {
                return true;
            }
            //check entityname
            if (checkFilterText(attr.Entity.Name))
            {
                return true;
            }
            //selected attr
            if (checkedList.Contains(attr))
            {
                return true;
            }
            return false;
        }

        ///<summary>
        /// Raised just before adding a tree node.
        ///</summary>
        ///<remarks>Can be usefull to customize a tree node.</remarks>
        public event NodeAddingEventHandler NodeAdding;

        /// <summary>
        /// Handlers may change the node or set Cancel. A cancelled node is not added, and neither
        /// is its subtree.
        /// </summary>
        protected void OnNodeAdding(NodeAddingEventArgs e)
        {
            if (NodeAdding != null) NodeAdding(this, e);
        }

        /// <summary>
        /// TextStorage object which holds all localized strings of the control.
        /// </summary>
        public TextStorage Texts { 
            get { return texts;}
        }

        /// <summary>
        /// A DataModel object to show in the tree list. Similar to <see cref="Query" />.<see cref="Query.Model" />.
        /// </summary>
        [Browsable(false)]
        public DataModel Model {
            // Returns null while no query is assigned; RefreshEntityTree relies on this to leave
            // the tree empty.
            get {   
                if (query == null) 
                    return null;
                else
                    return query.Model;
            }
        }

        /// <summary>
        /// Updates the tree according to information from Query.Model.
        /// </summary>
        /// <remarks>Has to be called if anything is changed in the Query.Model outside Query object itself.</remarks>
        public void UpdateModelInfo()
        {
            // Rebuilds with keepSelection false, so every check in the tree is lost.
            RefreshEntityTree(false);
        }

        /// <summary>
        /// A Query object related with the current control. When the object is assigned to the property 
        /// the control is automatically connected with the model attached to the query.
        /// </summary>
        public Query Query {
            get { return  query; }
            set {
				// Assigning the same query does nothing. Any other value, null included, rebuilds
				// the tree; with null the tree is simply emptied.
				if (query != value)
				{
					query = value;
					UpdateModelInfo();
				}
            }
        }

        /// <summary>
        /// An image to show on the 'select all' button.
        /// </summary>
        public Image ImageSelectAll {
            get { return allButton.Image; }
            // Null restores the built-in image from resources. Unlike the constructor, the setters
            // do not make the image background transparent.
            set {
                if (value == null) 
                    allButton.Image = (Image)imageResources.GetObject("ImgSelectAll");
                else
                    allButton.Image = value;
            }
        }
        
        /// <summary>
        /// An image to show on the 'clear selection' button.
        /// </summary>
        public Image ImageSelectNone {
            get { return noneButton.Image; }
            set {
                if (value == null) 
                    noneButton.Image = (Image)imageResources.GetObject("ImgSelectNone");
                else
                    noneButton.Image = value;
            }
        }

        /// <summary>
        /// An image to show on the 'add colums' button.
        /// </summary>
        public Image ImageAddColumns {
            get { return addColumnsButton.Image; }
            set {
                if (value == null) 
                    addColumnsButton.Image = (Image)imageResources.GetObject("ImgAddColumns");
                else 
                    addColumnsButton.Image = value;
            }
        }

        /// <summary>
        /// An image to show on the 'add conditions' button.
        /// </summary>
        public Image ImageAddConditions {
            get { return addConditionsButton.Image; }
            set {
                if (value == null) 
                    addConditionsButton.Image = (Image)imageResources.GetObject("ImgAddConditions");
                else 
                    addConditionsButton.Image = value;
            }
        }
        
        /// <summary>
        /// Throws the nested Error type when there is no query or the query has no model.
        /// </summary>
        protected void CheckDataModel() {
            if (Model == null)
                throw new Error("Data Model is not specified");
        }

        protected void CheckQuery() {
            // The message is the localized text stored under "errQuery".
            if (query == null)
                throw new Error(texts.Get("errQuery"));
        }

        /// <summary>
        /// BeginUpdate and EndUpdate suppress repainting while the whole tree is filled. The button
        /// tooltips are reapplied from Texts on every fill.
        /// </summary>
        private void FillEntityTree(bool keepSelection = false) {
            CheckDataModel();
            mainTree.BeginUpdate();
            CoreFillEntityTree(mainTree.Nodes, Model.EntityRoot, keepSelection);
            mainTree.EndUpdate();
            toolTip.SetToolTip(allButton, Texts.Get("StrSelectAll"));
            toolTip.SetToolTip(noneButton, Texts.Get("StrSelectNone"));
            toolTip.SetToolTip(addColumnsButton, Texts.Get("StrAddColumns"));
            toolTip.SetToolTip(addConditionsButton, Texts.Get("StrAddConditions"));
        }

        /// <summary>
        /// The order matters: the checks must be read from the existing nodes before Nodes.Clear,
        /// because GetSelectedAttrs reads them from the tree itself.
        /// </summary>
        private void RefreshEntityTree(bool keepSelection = false) {
            checkedList.Clear();
            if (keepSelection)
            {
                GetSelectedAttrs(checkedList);
            }
            mainTree.Nodes.Clear();
            // With no model the tree stays empty; calling FillEntityTree here would make
            // CheckDataModel throw.
            if (Model != null)
            {
                FillEntityTree(keepSelection);
            }
        }

        /// <summary>
        /// Recursive fill of one level. Sub-entities are added first and attributes after, so
        /// entity nodes come before attribute nodes under each parent. Entities that are empty, not
        /// visible under the flags, or filtered out are skipped.
        /// </summary>
        protected void CoreFillEntityTree(TreeNodeCollection items, Entity parentEntity, bool keepSelection) {
            TreeNode node;
            NodeAddingEventArgs e;
            //add entities
            foreach (Entity entity in parentEntity.SubEntities) {
                if (!entity.IsEmpty) {
                    if ((entity.UseInConditions && ((showAttributes & ShowAttrOptions.ConditionAttributes) == ShowAttrOptions.ConditionAttributes)) 
                        || (entity.UseInResult  && ((showAttributes & ShowAttrOptions.ColumnAttributes) == ShowAttrOptions.ColumnAttributes)))
                    {
                        if (checkFilterEntity(entity))
                        {
                            node = new TreeNode(entity.Name);
                            node.Tag = entity;
                            node.ToolTipText = entity.Description;
                            e = new NodeAddingEventArgs(node);
                            OnNodeAdding(e);
                            if (!e.Cancel) {
                                // The node is added before recursing, so its children land in a
                                // node already attached to mainTree. IsAttributeInTree searches
                                // only attached nodes.
                                items.Add(node);
                                CoreFillEntityTree(node.Nodes, entity, keepSelection);
                            }
                        }
                    }
                }
            }
            //add entities' attributes
            foreach (EntityAttr attr in parentEntity.Attributes) {
                if ((attr.UseInConditions && ((showAttributes & ShowAttrOptions.ConditionAttributes) == ShowAttrOptions.ConditionAttributes)) 
                    || (attr.UseInResult && ((showAttributes & ShowAttrOptions.ColumnAttributes) == ShowAttrOptions.ColumnAttributes)))
                {
                    if (checkFilterAttribute(attr))
                    {
                        // An attribute is skipped when its LookupAttr already has a node anywhere
                        // in the tree. The test depends on fill order: only lookup attributes
                        // placed earlier in the traversal are found.
                        EntityAttr lookupAttr = attr.LookupAttr;
                        if (lookupAttr == null || !IsAttributeInTree(lookupAttr))
                        {
                            node = new TreeNode(attr.Caption);
                            // The node Name carries the attribute ID. IsAttributeInNodes matches
                            // on it, and entity nodes leave Name unset.
                            node.Name = attr.ID;
                            node.Tag = attr;
                            node.ToolTipText = attr.Description;

                            // Restores the check from the snapshot before the node is added, so
                            // the state is in place when the node is attached.
                            if (keepSelection && checkedList.Contains(attr))
                            {
                                mainTree.BeginUpdate();
                                node.Checked = true;
                                mainTree.EndUpdate();
                            }

                            e = new NodeAddingEventArgs(node);
                            OnNodeAdding(e);
                            if (!e.Cancel)
                            {
                                items.Add(node);
                                // After a restored check, re-evaluates the ancestor entities so
                                // that an entity holding a checked attribute is shown as checked.
                                if (keepSelection)
                                {
                                    mainTree.BeginUpdate();
                                    SelectParentNodes(node);
                                    mainTree.EndUpdate();
                                }
                            }
                        }
                    }
                }
            }
        }
        
        //look if the same EntityAttr is already shown in the main TreeView. 
        //Needed for lookup attributes built one upon the other.
        private bool IsAttributeInTree(EntityAttr attr) {
            return IsAttributeInNodes(mainTree.Nodes, attr);
        }

        /// <summary>
        /// Depth-first search over the whole subtree, comparing each node's Name with the attribute
        /// ID.
        /// </summary>
        private bool IsAttributeInNodes(TreeNodeCollection nodes, EntityAttr attr) {
            bool subnodesResult;
            foreach (TreeNode node in nodes) {
                if (node.Name == attr.ID) return true;
                if (node.Nodes.Count > 0) {
                    subnodesResult = IsAttributeInNodes(node.Nodes, attr);
                    if (subnodesResult) return true;
                }
            }
            return false;
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
        }

        /// <summary>
        /// Checks every node top-down. These are programmatic changes, so AfterCheck arrives with
        /// Unknown action and DoTreeAfterCheck does not cascade them again.
        /// </summary>
        protected virtual void CoreSelectAll() {
            mainTree.BeginUpdate();
            foreach (TreeNode node in mainTree.Nodes) {
                SelectOneNode(node);
            }
            mainTree.EndUpdate();
        }

        private void DoSelectAllClick(object sender, EventArgs e) {
            CoreSelectAll();
        }

        private void SelectOneNode(TreeNode node) {
            node.Checked = true;
            foreach (TreeNode subNode in node.Nodes) {
                SelectOneNode(subNode);
            }
        }

        /// <summary>
        /// The same recursive walk as CoreSelectAll, but it unchecks every node.
        /// </summary>
        protected virtual void CoreClearSelection() {
            mainTree.BeginUpdate();
            foreach (TreeNode node in mainTree.Nodes) {
                ClearNodeSelection(node);
            }
            mainTree.EndUpdate();
        }

        private void DoSelectNoneClick(object sender, EventArgs e) {
            CoreClearSelection();
        }

        private void ClearNodeSelection(TreeNode node) {
            node.Checked = false;
            foreach (TreeNode subNode in node.Nodes) {
                ClearNodeSelection(subNode);
            }
        }

        /// <summary>
        /// Adds the marked entity attribute-fields to the query columns box.
        /// </summary>
        public void AddSelectedAttributesToColumns() {
            // Without a query this returns silently, unlike CheckQuery, which throws.
            if (query == null) return;
            Column column; // for adding new columns
            //First find all checked entity-attributes
            EntityAttrList attrList = new EntityAttrList();
            GetSelectedAttrs(attrList);
            query.Columns.BeginUpdate();
            try
            {
                EntityAttr attrToUse;
                foreach (EntityAttr attr in attrList)
                {
                    attrToUse = null;
                    // An attribute that can't be a result column falls back to its LookupAttr when
                    // that one can. If neither can, the attribute is skipped.
                    if (attr.UseInResult)
                    {
                        attrToUse = attr;
                    } else if ((attr.LookupAttr != null) && attr.LookupAttr.UseInResult)
                    {
                        attrToUse = attr.LookupAttr;
                    }
                    if (attrToUse != null)
                    {
                        // Skips an attribute that already has a column with the same base
                        // attribute ID. For example, two checked attributes that resolve to the
                        // same lookup yield one column.
                        if (query.Columns.FindByBaseAttrID(attrToUse.ID) == null)
                        {
                            column = this.Query.CreateColumn();
                            column.Expr = (EqExpression)this.Query.CreateEntityAttrExpr(Model, attrToUse);
                            query.Columns.Add(column);
                        }
                    }
                }
            
            }
            finally
            {
                // Ending the batch in finally means the columns update is closed even if creating
                // an expression throws.
                query.Columns.EndUpdate();
            }
        }

        /// <summary>
        /// Adds the marked entity attribute-fields to the query condtions box.
        /// </summary>
        public void AddSelectedAttributesToConditions() {
            if (query == null) return;
            //First find all checked entity-attributes
            EntityAttrList checkedAttrs = new EntityAttrList();
            GetSelectedAttrs(checkedAttrs);
            
            query.Root.BeginUpdate();
            try
            {
                EntityAttr attrToUse;
                foreach (EntityAttr attr in checkedAttrs)
                {
                    attrToUse = null;
                    // Picks an attribute with the same fallback rule as the columns version, but
                    // tested against UseInConditions.
                    if (attr.UseInConditions)
                    {
                        attrToUse = attr;
                    } 
                    else if ((attr.LookupAttr != null) && attr.LookupAttr.UseInConditions)
                    {
                        attrToUse = attr.LookupAttr;
                    }
                    if (attrToUse != null)
                    {
                        // Each condition is appended at index Conditions.Count, so checked
                        // attributes keep their tree order. There is no duplicate check here, so
                        // each click adds one more condition per checked attribute.
                        query.AddSimpleCondition(query.Root, query.Root.Conditions.Count, attrToUse);
                    }
                }
            }
            finally
            {
                query.Root.EndUpdate();
            }
        }

        private void DoAddColumnsClick(object sender, EventArgs e) {
            AddSelectedAttributesToColumns();
        }

        private void DoAddConditionsClick(object sender, EventArgs e) {
            AddSelectedAttributesToConditions();
        }

        /// <summary>
        /// Walks up to the root and sets each ancestor checked exactly when at least one of its
        /// direct children is checked. For example, unchecking the last checked attribute under an
        /// entity unchecks that entity, and then the entity's own parent is re-evaluated.
        /// </summary>
        private void SelectParentNodes(TreeNode startNode) {
            TreeNode aNode = startNode;
            while (aNode.Parent != null) {
                bool checkedState = false;
                foreach (TreeNode parentChildNode in aNode.Parent.Nodes) {
                    if (parentChildNode.Checked) {
                        checkedState = true;
                        break;
                    }
                }
                aNode.Parent.Checked = checkedState;
                aNode = aNode.Parent;
            }
        }

        protected virtual void DoTreeAfterCheck(object sender, TreeViewEventArgs e) {
            // Programmatic check changes arrive with Unknown action. Returning here stops the
            // recursive Checked sets below from starting their own cascades.
            if (e.Action == TreeViewAction.Unknown) return;
            TreeNode aNode = (TreeNode)e.Node;
            mainTree.BeginUpdate();
            // A user's check on an entity is pushed to every descendant. The ancestors are then
            // recomputed from the node that was clicked.
            if (aNode.Nodes.Count > 0) {
                foreach (TreeNode childNode in aNode.Nodes) {
                    if (aNode.Checked) {
                        SelectOneNode(childNode);
                    } else {
                        ClearNodeSelection(childNode);
                    }
                }
            }
            SelectParentNodes(e.Node);
            mainTree.EndUpdate();
        }

        /// <summary>
        /// Returns the number of entity-attr fields which were checked in the tree list and puts
        /// the EntityAttr object related to each checked value in the provided EntityAttrList object. 
        /// </summary>
        public int GetSelectedAttrs(EntityAttrList attrList) {
            // A null list returns 0. Otherwise the caller's list is cleared first, so its old
            // contents are replaced, not extended.
            if (attrList == null) return 0;
            attrList.Clear();
            foreach (TreeNode node in mainTree.Nodes) {
                InternalGetSelectedAttrs(node, attrList);
            }
            return attrList.Count;
        }

        /// <summary>
        /// Only leaf nodes are collected, and only those tagged with an EntityAttr, so an entity
        /// shown with no children is never returned. The checked state of inner nodes is ignored.
        /// </summary>
        private void InternalGetSelectedAttrs(TreeNode node, EntityAttrList attrList) {
            if (node.Nodes.Count == 0) {
                if (node.Checked && node.Tag is EntityAttr) attrList.Add((EntityAttr)node.Tag);
            } else {
                foreach (TreeNode childNode in node.Nodes) {
                    InternalGetSelectedAttrs(childNode, attrList);
                }
            }
        }

        /// <summary>
        /// Specifies whether 'select all' button is shown at the bottom panel.
        /// </summary>
        [DefaultValue(false)]
        public bool ShowSelectAllButton {
            get { return showSelectAllButton; }
            set {
                // Only the button's visibility changes; the tree is not rebuilt.
                if (showSelectAllButton != value) {
                    showSelectAllButton = value;
                    allButton.Visible = value;
                }
            }
        }

        /// <summary>
        /// Specifies whether 'clear selection' button is shown at the bottom panel.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowClearSelectionButton {
            get { return showClearSelectionButton; }
            set {
                if (showClearSelectionButton != value)
                {
                    showClearSelectionButton = value;
                    noneButton.Visible = value;
                }
            }
        }

        /// <summary>
        /// Specifies whether 'add conditions' button is shown at the bottom panel.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowConditionsButton {
            get { return showConditionsButton; }
            set {
                if (showConditionsButton != value)
                {
                    showConditionsButton = value;
                    addConditionsButton.Visible = value;
                }
            }
        }

        /// <summary>
        /// Specifies whether 'add columns' button is shown at the bottom panel.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowColumnsButton {
            get { return showColumnsButton; }
            set {
                if (showColumnsButton != value)
                {
                    showColumnsButton = value;
                    addColumnsButton.Visible = value;
                }
            }
        }

        /// <summary>
        /// Specifies atribute types showing in tree panel (conditional, result atributes or all)
        /// </summary>
        [DefaultValue(ShowAttrOptions.All)]
        public ShowAttrOptions ShowAttributes
        {
            get { return showAttributes; }
            set {
                // Changing the flags rebuilds the tree without keeping checks.
                if (showAttributes != value)
                {
                    showAttributes = value;
                    RefreshEntityTree();
                }
            }
        }


        /// <summary>
        /// BorderStyle for the tree control. Default is BorderStyle.FixedSingle.
        /// </summary>
        [DefaultValue(BorderStyle.FixedSingle)]
        public BorderStyle TreeBorderStyle {
            // Passes straight through to the tree control.
            get { return mainTree.BorderStyle; }
            set { mainTree.BorderStyle = value; }
        }

        /// <summary>
        /// Clears the current selection.
        /// </summary>
        public void ClearSelection()
        {
            CoreClearSelection();
        }

        [DefaultValue(FilterOptions.Contains)]
        public FilterOptions FilterBehavior
        {
            get { return filterBehavior; }
            set
            {
                // A new value is stored and the tree is rebuilt without keeping checks, as with
                // ShowAttributes.
                if (filterBehavior != value)
                {
                    filterBehavior = value;
                    RefreshEntityTree();
                }
            }
        }

        [DefaultValue(false)]
        public bool ShowFilter {
            get { return showFilter; }
            set {
                if (showFilter != value)
                {
                    showFilter = value;
                    // Hiding the strip does not clear the filter text, so the tree stays filtered
                    // until ClearFilter is called or the text is emptied.
                    filterPanel.Height = showFilter ? filterPanelHeight : 0;
                }
            }
        }

        public void ClearFilter()
        {
            // Goes through TextChanged, which rebuilds the tree without a filter, keeps the checks
            // and collapses all nodes.
            filterTextBox.Text = "";
        }

        /// <summary>
        /// Exception thrown by CheckDataModel and CheckQuery.
        /// </summary>
        public class Error : Exception {
            public Error(string message) : base(message) {
            }
        }
    }
}
