/*
 * Builds one editable row for a single query condition in a Silverlight query panel. The
 * constructor walks the operator's display format with a DisplayFormatParser and adds to Elements,
 * in this order, a number button, an operator list, expression elements and literal text pieces.
 * GetExpressionIndex depends on that order to map an on-screen element back to its slot in
 * Condition.Expressions. Each editable element gets a ValueChanged handler that writes back to the
 * condition unless EditMode forbids it. Right-clicking an operand opens a popup that swaps the
 * expression kind, and list editors are filled with built-in and panel-supplied items once the row
 * is loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Korzh.EasyQuery.Silverlight;
using Korzh.EasyQuery.Shared;

namespace Korzh.EasyQuery.SilverlightControls
{
    /// <summary>
    /// Silverlight element representing _single_ SimpleCondition
    /// </summary>
    [DesignTimeVisible(false)]
    public class SimpleConditionRow : XRow
    {

        /// <summary>
        /// Holds the most recently opened expression-type popup; each menu item handler closes
        /// whatever popup this field refers to at click time.
        /// </summary>
        private Popup popup;
        /// <summary>
        /// The operator list element, kept so GetExpressionIndex can recognise it and skip it when
        /// counting operands.
        /// </summary>
        private ListXElement operat;
        /// <summary>
        /// The list element for the condition's base expression, which counts as expression slot 0
        /// when indexes are mapped.
        /// </summary>
        private ListXElement baseExpr;

        /// <summary>
        /// Registered with no metadata, so there is no default value and no change callback; the
        /// constructor sets it before building any element.
        /// </summary>
        public static readonly DependencyProperty ConditionProperty =
            DependencyProperty.Register("Condition", typeof(SimpleCondition), typeof(SimpleConditionRow), null);

        /// <summary>
        /// Uses EditModeKind.All, which lets every part of the row be edited.
        /// </summary>
        public SimpleConditionRow(int level, SimpleCondition condition):
            this(level, condition, QueryPanel.EditModeKind.All)
        {

        }

        /// <summary>
        /// Checked inside every ValueChanged handler at the moment the change happens, so changing
        /// it later affects elements that already exist.
        /// </summary>
        public QueryPanel.EditModeKind EditMode { get; set; }


        public SimpleConditionRow(int level, SimpleCondition condition, QueryPanel.EditModeKind mode) {
            this.EditMode = mode;


            DefaultStyleKey = typeof(SimpleConditionRow);
            this.Level = level;
            // Indents nested rows by 40 units per level, added to the existing left margin; for
            // example, level 2 adds 80.
            Margin = new Thickness(Margin.Left + Level * 40, Margin.Top, Margin.Right, Margin.Bottom);

            Condition = condition;

            var xnum = new ConditionButton(condition, EditMode) 
            {
                Text = Condition.FullNum,
                Value = Condition.FullNum
            };
            Elements.Add(xnum);
            var displayParser = new DisplayFormatParser();
            // The display format decides which elements appear and in what order, so operands and
            // text can sit on either side of the operator.
            displayParser.Start(Condition.Operator.DisplayFormat);
            // Counts every expression token, including the base expression, so the first operand
            // after the base gets index 1 when passed to CreateXElement.
            int indexOperandNumber = 0;
            while (displayParser.Next())
            {


                if (displayParser.Token == DisplayFormatParser.TokenType.Operator)
                {
                    // The list offers every operation the base attribute supports, identified by
                    // ID and shown by caption.
                    operat = new ListXElement(false)
                    {
                        Value = Condition.Operator.ID,
                        Text = Condition.Operator.MainText
                    };
                    foreach (var op in Condition.BaseAttr.Operations)
                    {
                        var it = new ValueItem(op.ID, op.Caption);
                        operat.Items.Add(it);
                    }
                    operat.ValueChanged += (newValue, newText) =>
                    {
                        // In None or ValuesOnly mode the operator stays unchanged and
                        // Condition.Changed() is called instead of applying the new choice.
                        if (EditMode == QueryPanel.EditModeKind.None || EditMode == QueryPanel.EditModeKind.ValuesOnly)
                        {
                            Condition.Changed();
                            return;
                        }
                        // Looks up the operator by the chosen ID, then shows its main text instead
                        // of the list caption.
                        Condition.Operator = Condition.Model.Operators.FindByID(newValue);
                        operat.Text = Condition.Operator.MainText;
                    };
                    Elements.Add(operat);

                }
                else if (displayParser.Token == DisplayFormatParser.TokenType.Expression)
                {
                    // Expression numbers from the parser are 1-based, hence the minus one.
                    var expr = Condition.Expressions[displayParser.ExprNum - 1];
                    // A reference comparison: only the condition's own base expression object gets
                    // the data-model attribute list.
                    if (expr == Condition.BaseExpr)
                    {
                        baseExpr = new ListXElement(false)
                        {
                            Value = Condition.BaseExpr.Value,
                            Text = Condition.BaseExpr.Text
                        };
                         FillElementByEntityTree(baseExpr);
                        baseExpr.ValueChanged += (newValue, newText) =>
                        {
                            // The base expression is locked in FixedExpressions, ValuesOnly and
                            // None modes; only All lets it change.
                            if (EditMode == QueryPanel.EditModeKind.FixedExpressions || 
                                EditMode == QueryPanel.EditModeKind.ValuesOnly || 
                                EditMode == QueryPanel.EditModeKind.None)
                            {
                                Condition.Changed();
                                return;
                            }
                            Condition.BaseExpr.Value = newValue;
                        };
                        Elements.Add(baseExpr);
                    }
                    else
                    {
                        XElement xElement;
                        if (expr is EntityAttrExpr)
                        {
                            xElement = new ListXElement() { Text = expr.Text, Value = expr.Value };
                            // A parent-query attribute shows the parent query's entity tree, but
                            // only when that parent has a non-empty root entity; otherwise it
                            // falls back to this model's tree.
                            if (((EntityAttrExpr)expr).IsParentExpr && !condition.Query.GetParentQueryRootEntity().IsEmpty)
                            {
                                FillParentElementByEntityTree((ListXElement)xElement);
                            }
                            else
                            {
                                FillElementByEntityTree((ListXElement)xElement);
                            }
                            xElement.ValueChanged += (newValue, newText) =>
                            {
                                // Attribute operands are locked only in None mode, so ValuesOnly
                                // and FixedExpressions still allow changing them.
                                if (EditMode == QueryPanel.EditModeKind.None)
                                {
                                    Condition.Changed();
                                    return;
                                }
                                // The write happens only once the row holds at least four
                                // elements, and the slot is worked out at change time from the
                                // element's current position.
                                if (Elements.Count >= 4)
                                {
                                    var exprIndex = GetExpressionIndex(xElement);
                                    Condition.Expressions[exprIndex].Value = newValue;
                                    Condition.Expressions[exprIndex].Text = newText;
                                }
                            };
                            ToolTipService.SetToolTip(xElement, LocResources.Texts.Get("CmdSwitchConditionType"));
                            // Attribute operands always get the type-switch menu, whatever
                            // AllowSwitchExpressionType says.
                            xElement.MouseRightButtonDown += xElementClickedHoldingCtrl;
                        }
                        else
                        {
                            // The editor kind comes from the base attribute and the operator for
                            // this operand position.
                            xElement = CreateXElement(indexOperandNumber);
                            if (xElement is SubQueryXElement)
                            {
                                ((SubQueryXElement)xElement).ParentQuery = condition.Query;
                            }
                            // An empty or whitespace-only text shows a localized placeholder,
                            // while Value keeps the expression's real value.
                            xElement.Text = expr.Text == null || expr.Text.Trim().Length == 0 ? LocResources.Texts.Get("StrClickHere") : expr.Text;
                            xElement.Value = expr.Value;
                        }
                        // Constant-style operands get the type-switch menu only when the panel
                        // allows switching; subquery operands never get it here.
                        if (!(xElement is SubQueryXElement) && !(expr is EntityAttrExpr) && QueryPanel.AllowSwitchExpressionType)
                        {
                            // attach popup menu
                            ToolTipService.SetToolTip(xElement, LocResources.Texts.Get("CmdSwitchConditionType"));
                            xElement.MouseRightButtonDown += xElementClickedHoldingCtrl;
                        }
                        Elements.Add(xElement);
                    }
                    indexOperandNumber++;

                }
                else if (displayParser.Token == DisplayFormatParser.TokenType.Text)
                {
                    // Literal text from the display format is a plain XElement, which
                    // GetExpressionIndex skips by exact type.
                    var textElement = new XElement() { Text = displayParser.TokenText, Value = displayParser.TokenText };
                    Elements.Add(textElement);
                }
            }
            // Runs only after every element has been added, so all of them are included.
            SetParentForXElements();
        }

        private bool AreAnyEntitesDefined(IList<Entity> list)
        {
            return list != null && list.Count > 0;
        }

        #region Popup stuff
        /// <summary>
        /// Converts an element's position in Elements into an index into Condition.Expressions by
        /// subtracting every non-operand before it. For example, with Elements [ConditionButton,
        /// baseExpr, operat, value] the value sits at 3; the button and operat are subtracted,
        /// giving 1. An element that isn't in the row returns -1.
        /// </summary>
        private int GetExpressionIndex(XElement xElement)
        {
            int operandIndex = Elements.IndexOf(xElement);
            int lastIndex = operandIndex;
            for (int i = 0; i < lastIndex; i++)
            {
                var element = Elements[i];
                // Exact-type match on XElement so that subclasses such as list and edit elements
                // are still counted as operands.
                if (element == this.operat || element.GetType() == typeof(XElement) || element is ConditionButton)
                {
                    operandIndex--;
                }
            }
            return operandIndex;
        }

        void xElementClickedHoldingCtrl(object sender, MouseButtonEventArgs args)
        {
            // In None mode no menu opens and the event keeps routing.
            if (EditMode == QueryPanel.EditModeKind.None)
            {
                return;
            }
            // Marking the right-button event handled stops it from routing further up the tree.
            args.Handled = true;

            // build the box to be shown on screen
            var border = new Border()
            {
                BorderBrush = new SolidColorBrush(Colors.Gray),
                BorderThickness = new Thickness(1),
                MinWidth = 120,
                Background = new SolidColorBrush(Colors.White),
                Opacity = 1
            };
            var content = new StackPanel();
            popup = new Popup();
            
            // All three menu items carry the clicked element in Tag, so any item's Tag identifies
            // the operand to replace.
            MenuItem item00 = new MenuItem()
            {
                Text = LocResources.Texts.Get("ConditionTypeConstant"),
                Tag = sender
            };

            MenuItem item01 = new MenuItem()
            {
                Text = LocResources.Texts.Get("ConditionTypeAttribute"),
                Tag = sender
            };
            item01.MouseLeftButtonUp += (o, e) => {
                var element = (XElement) item01.Tag;
                // Skips the swap when the clicked element is no longer in this row or is a
                // subquery element.
                if (!(Elements.IndexOf(element) == -1 || element is SubQueryXElement))
                {
                    var exprIndex = GetExpressionIndex(element);
                    // Replaces the operand with a new attribute expression built from the base
                    // attribute.
                    Condition.Expressions[exprIndex] = (EqExpression)this.Condition.Query.CreateEntityAttrExpr(Condition.Model, Condition.BaseAttr);
                }
                popup.Close();
            };

            item00.MouseLeftButtonUp += (o, e) => {
                var element = (XElement)item01.Tag;
                if (!(Elements.IndexOf(element) == -1 || element is SubQueryXElement))
                {
                    var exprIndex = GetExpressionIndex(element);
                    // A new constant expression takes the base expression's data type, so it
                    // matches what the operand is compared with.
                    Condition.Expressions[exprIndex] = new ConstExpr(Condition.BaseExpr.DataType);
                }
                popup.Close();
            };

            content.Children.Add(item00);
            content.Children.Add(item01);

            // The parent-attribute choice appears only when this query has a parent query with a
            // non-empty root entity.
            if (!Condition.Query.GetParentQueryRootEntity().IsEmpty)
            {
                MenuItem item02 = new MenuItem()
                {
                    Text = LocResources.Texts.Get("ConditionTypeParentAttribute"),
                    Tag = sender
                };
                item02.MouseLeftButtonUp += (o, e) =>
                {
                    var element = (XElement) item01.Tag;
                    if (!(Elements.IndexOf(element) == -1 || element is SubQueryXElement))
                    {
                        var exprIndex = GetExpressionIndex(element);
                        // Starts from the first leaf attribute of the parent root entity.
                        Condition.Expressions[exprIndex] = (EqExpression) this.Condition.Query.CreateParentEntityAttrExpr(Condition.Model, GetFirstParentAttr());
                    }
                    popup.Close();
                };

                content.Children.Add(item02);
            }

            border.Child = content;
            popup.Child = border;

            // position it just below the clicked element
            var buttonLocation = ((XElement)sender).TransformToVisual(Application.Current.RootVisual).Transform(new Point(0, 20));
            popup.HorizontalOffset = buttonLocation.X;
            popup.VerticalOffset = buttonLocation.Y;

            popup.Open();
           
        }

        void MouseDown(object sender, MouseButtonEventArgs e)
        {
            popup.Close();
        }

        #endregion Popup stuff
        #region XElement Overrides

        private EntityAttr GetFirstParentAttr()
        {
            return Condition.Query.GetParentQueryRootEntity().GetFirstLeaf();
        }

        private void FillElementByEntityTree(ListXElement element)
        {
            // Replaces the whole Items list with one built from the data model, rather than
            // appending to it.
            element.Items = SharedMethods.CreateQPValueItemsFromDataModel(Condition.Model);
        }

        /// <summary>
        /// Walks only the sub-entities of the parent root entity and appends their attributes into
        /// the element's existing Items.
        /// </summary>
        private void FillParentElementByEntityTree(ListXElement element)
        {
            var parentEntity = Condition.Query.GetParentQueryRootEntity();
            if (parentEntity.IsEmpty)
            {
                return;
            }
            foreach (var entity in parentEntity.SubEntities)
            {
                FillParentValueItemList(entity, element.Items);
            }
        }

        /// <summary>
        /// Adds each attribute as a leaf item, then recurses into sub-entities marked
        /// UseInConditions. A sub-entity becomes a group item only if its subtree produced at least
        /// one child, so branches with no attributes anywhere below them are left out.
        /// </summary>
        private void FillParentValueItemList(Entity entity, ValueItemList items)
        {
            foreach (var attr in entity.Attributes)
            {
                var attrValueItem = new ValueItem(attr.ID, attr.Caption);
                items.Add(attrValueItem);                
            }
            foreach (var e in entity.SubEntities.Where(e => e.UseInConditions))
            {
                var childValueItem = new ValueItem(e.Name);
                childValueItem.Children = new ValueItemList();
                FillParentValueItemList(e, childValueItem.Children);
                if (childValueItem.Children.Count > 0)
                {
                    items.Add(childValueItem);
                }
            }

        }
        
        /// <summary>
        /// Does nothing unless the row sits in a QueryPanel. It finds the expression slot before
        /// asking the panel, then stores whatever value and text the panel put into the event args.
        /// </summary>
        private void RequestValueOnMouseUp(object sender, MouseButtonEventArgs e)
        {
            QueryPanel panel = ParentPanel as QueryPanel;
            if (panel == null)
            {
                return;
            }
            XElement xElement = sender as XElement;
            var eventArgs = new ValueRequestEventArgs(Condition, xElement.Value, xElement.Text, string.Empty);
            var expr = Condition.Expressions[GetExpressionIndex(xElement)];
            panel.RequestCustomValue(eventArgs);
            expr.SetContent(eventArgs.Value, eventArgs.Text);
        }
        private XElement CreateXElement(int operandIndex)
        {
            XElement xElement;
            // Editors come from the base attribute only when the base is an attribute expression;
            // otherwise a plain edit box is used.
            if (Condition.BaseExpr is EntityAttrExpr)
            {
                var baseEntityExpr = (EntityAttrExpr)Condition.BaseExpr;
                var baseEntityAttr = baseEntityExpr.Attribute;
                var editor = baseEntityAttr.GetValueEditor(Condition.Operator, operandIndex);
                var customEditor = editor as CustomValueEditor;
                xElement = CreateElementByXmlText(editor.XmlDefinition);
                if (customEditor != null)
                {
                    // Registers with handledEventsToo set to true, so the value request fires even
                    // if the element itself handles the mouse-up.
                    xElement.AddHandler(LabelXElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(RequestValueOnMouseUp), true);
                }
            }
            else
            {
                xElement = new EditXElement();
                xElement.ValueChanged += (newValue, newText) =>
                {
                    if (EditMode == QueryPanel.EditModeKind.None)
                    {
                        Condition.Changed();
                        return;
                    }
                    // This writes to the expression that the edit box was made for.
                    var exprIndex = GetExpressionIndex(xElement);
                    Condition.Expressions[exprIndex].Value = newValue;
                    Condition.Expressions[exprIndex].Text = newText;
                };
            }
            return xElement;
        }

        public SimpleCondition Condition
        {
            get { return (SimpleCondition)GetValue(SimpleConditionRow.ConditionProperty); }
            set { SetValue(SimpleConditionRow.ConditionProperty, value); }
        }

       
        /// <summary>
        /// Builds an element from an editor's XML definition. The first node's name picks the
        /// element type, and a listName attribute queues list filling before the reader is passed
        /// on for the rest of the settings.
        /// </summary>
        protected XElement CreateElementByXmlText(string xml)
        {
           
            System.Xml.XmlReader XRead = XmlReader.Create(new StringReader(xml));
            XRead.Read();

            //create proper element by name
            XElement element = XElement.Create(XRead.Name);

            var listElement = element as ListXElement;
            if (listElement != null && XRead.MoveToAttribute("listName"))
            {
                string listName = XRead.Value;
                AddItems(listName, listElement);
            }

            element.LoadFromXmlReader(XRead);
            // A definition with editorType="CUSTOM" ends up as a fresh LabelXElement, which
            // discards the settings just loaded; the handler below is attached to that label.
            if (xml.Contains("editorType=\"CUSTOM\""))
            {
                element = new LabelXElement();
            }
            element.ValueChanged += (newValue, newText) =>
            {
                var exprIndex = GetExpressionIndex(element);
                // In None mode the value is not written; the expression only gets ContentChanged,
                // and only if the element was found in the row.
                if (EditMode == QueryPanel.EditModeKind.None)
                {
                    if (exprIndex != -1)
                    {
                        Condition.Expressions[exprIndex].ContentChanged();
                    }
                    return;
                }
                if (Elements.Count >= 4 && exprIndex != -1)
                {

                    Condition.Expressions[exprIndex].Value = newValue;
                    Condition.Expressions[exprIndex].Text = newText;
                }
            };

            return element;
        }

        /// <summary>
        /// Filling waits for the row's Loaded event, and the handler removes itself first so it
        /// runs once. It is declared as null beforehand so the lambda can refer to itself.
        /// </summary>
        private void  AddItems(string listName, ListXElement element)
        {
            RoutedEventHandler fill = null;
            fill = (o, e) =>
            {
                this.Loaded -= fill;
                //fill commonQuery list with global lists
                if (listName == "BooleanValues")
                {

                    // Built-in lists use placeholder values of the form ${name} with localized
                    // captions, and are added before the list request goes out.
                    element.Items.Add(new ValueItem("${true}", LocResources.Texts.Get("True")));
                    element.Items.Add(new ValueItem("${false}", LocResources.Texts.Get("False")));
                }
                else if (listName == "SpecDateValues")
                {
                    element.Items.Add(new ValueItem("${Today}", LocResources.Texts.Get("Today")));
                    element.Items.Add(new ValueItem("${Yesterday}", LocResources.Texts.Get("Yesterday")));
                    element.Items.Add(new ValueItem("${Tomorrow}", LocResources.Texts.Get("Tomorrow")));
                    element.Items.Add(new ValueItem("${FirstDayOfMonth}", LocResources.Texts.Get("FirstDayOfMonth")));
                    element.Items.Add(new ValueItem("${FirstDayOfYear}", LocResources.Texts.Get("FirstDayOfYear")));

                }
                else if (listName == "SpecTimeValues")
                {
                    element.Items.Add(new ValueItem("${Now}", LocResources.Texts.Get("Now")));
                    element.Items.Add(new ValueItem("${HourStart}", LocResources.Texts.Get("HourStart")));
                    element.Items.Add(new ValueItem("${Midnight}", LocResources.Texts.Get("Midnight")));
                    element.Items.Add(new ValueItem("${Noon}", LocResources.Texts.Get("Noon")));

                }
                // After any built-in items, the element raises a ListRequestEventArgs for the list
                // name, and the parent QueryPanel, if there is one, is asked to add items to the
                // same collection.
                ListRequestEventArgs args = new ListRequestEventArgs(listName, element.Items);
                element.RaiseEvent(args);
                QueryPanel panel = ParentPanel as QueryPanel;
                if (panel != null)
                {
                    panel.RequestList("", listName, element.Items);
                }
            };
            this.Loaded += fill;
        }
        #endregion
    }
}
