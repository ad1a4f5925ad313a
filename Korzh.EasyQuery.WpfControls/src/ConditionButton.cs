/*
 * Button element for one condition in a query's condition tree, whose click opens a context menu
 * of editing commands. OnApplyTemplate builds the menu once, from the condition's shape: whether
 * it is the root, whether it is a predicate, and whether its parent is the root. Handlers check
 * EditMode again when clicked. Most commands need All, moving also works in FixedConditions, and
 * the parameterize and in-join toggles run in any mode. Commands act on the condition or its
 * parent, and the query root stands in when the condition has no parent.
 */
using Korzh.EasyQuery;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Korzh.EasyQuery.WpfControls
{
    [TemplatePart(Name = "PART_Button", Type = typeof(Button))]
    public class ConditionButton : XElement {

        private Button button;
        private Condition condition;

        static ConditionButton() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ConditionButton), new FrameworkPropertyMetadata(typeof(ConditionButton)));
        }

        /// <summary>
        /// The mode passed here is the one in force when the menu is built. That mode decides
        /// whether the add-into-predicate item appears at all.
        /// </summary>
        public ConditionButton(Condition condition, EditModeKind mode) {
            this.EditMode = mode;
            this.condition = condition;
        }

        public EditModeKind EditMode { get; set; }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

        private void AttachToVisualTree() {
            button = this.GetTemplateChild("PART_Button") as Button;
            if (button != null) {
                AddContextMenuItems();
                button.Click += OnButtonClick;
                var textBinding = new System.Windows.Data.Binding("Text") { Source = this };
                button.SetBinding(Button.ContentProperty, textBinding);
            }
        }
        private void AddContextMenuItems() {
            // Captured once for the root comparisons below.
            var condQ = condition.Query;
            button.ContextMenu = new ContextMenu();
            var miAddPredicateInto = new MenuItem();
            miAddPredicateInto.Header = QueryPanel.Texts.Get("CmdAddPredicateInto");
            miAddPredicateInto.Click += (o, e) => {
                if (EditMode != EditModeKind.All) return;
                var parent = condition.Parent;
                // A condition with no parent gets the new predicate added to the query root.
                if (parent == null) parent = condition.Query.Root;
                // The new predicate is created with an Or link and relinked against its parent. It
                // is then seeded with one condition on the model's default attribute, using that
                // attribute's first operation, so the attribute must have at least one operation.
                var pr = parent.AddPredicate(Condition.LinkType.Or);
                pr.SetLinkingOppositeToParent(parent);
                var attr = pr.Query.Model.GetDefaultUICAttribute();
                pr.AddSimpleCondition(attr, attr.Operations[0]);
            };

            //STANDARD
            var miAddNew = new MenuItem();
            miAddNew.Header = QueryPanel.Texts.Get("CmdAddNewCondition");
            miAddNew.Click += (o, e) => {
                if (EditMode != EditModeKind.All) return;
                // Adds a sibling under the same parent, or under the root when there is no parent.
                var parent = condition.Parent != null ? condition.Parent : condition.Query.Root;
                var attr = parent.Query.Model.GetDefaultUICAttribute();
                parent.AddSimpleCondition(attr, attr.Operations[0]);
            };

            // Shown only for nested predicates, and only if EditMode is All when the menu is
            // built. The handler checks the mode again when clicked.
            if (condition is Predicate && (condition != condition.Query.Root) && (EditMode == EditModeKind.All)) {
                var miAddNewInto = new MenuItem();
                miAddNewInto.Header = QueryPanel.Texts.Get("CmdAddConditionIntoPredicate");
                miAddNewInto.Click += (o, e) => {
                    if (EditMode != EditModeKind.All) return;
                    var pred = (Predicate)condition;
                    var attr = pred.Query.Model.GetDefaultUICAttribute();
                    pred.AddSimpleCondition(attr, attr.Operations[0]);
                };
                button.ContextMenu.Items.Add(miAddNewInto);
                // When the add-into item is present, the plain add item is relabeled to say the
                // condition goes after this one. The add-into item also comes first in the menu.
                miAddNew.Header = QueryPanel.Texts.Get("CmdAddConditionAfter");
            }
            button.ContextMenu.Items.Add(miAddNew);

            button.ContextMenu.Items.Add(miAddPredicateInto);

            // The root only gets the add commands. Delete, duplicate, convert, move, parameterize
            // and in-join appear only for non-root conditions.
            if (condition != condQ.Root) {
                //DELETE MENUITEM
                button.ContextMenu.Items.Add(new Separator());
                var miDelete = new MenuItem { Header = QueryPanel.Texts.Get("CmdDeleteCondition") };
                miDelete.Click += (o, e) => {
                    if (EditMode != EditModeKind.All) return;
                    condition.Parent.Conditions.Remove(condition);                    
                };
                button.ContextMenu.Items.Add(miDelete);

                //DUPLICATE MENUITEM               
                button.ContextMenu.Items.Add(new Separator());
                var miDuplicate = new MenuItem { Header = QueryPanel.Texts.Get("CmdDuplicate") };
                miDuplicate.Click += (o, e) => {
                    if (EditMode != EditModeKind.All) return;
                    condition.Duplicate();
                };
                button.ContextMenu.Items.Add(miDuplicate);

                //CONVERT TO SUBCONDITION MENUITEM               
                if (!(condition is Predicate)) {
                    button.ContextMenu.Items.Add(new Separator());
                    var miConvert = new MenuItem { Header = QueryPanel.Texts.Get("CmdConvertToSubCondition") };
                    miConvert.Click += (o, e) => {
                        if (EditMode != EditModeKind.All) return;
                        condition.ConvertToPredicate();
                    };
                    button.ContextMenu.Items.Add(miConvert);

                    //MOVE TO HIGHER LEVEL MENUITEM               
                    if (condition.Parent != condQ.Root) {
                        var miMove = new MenuItem { Header = QueryPanel.Texts.Get("CmdMoveToHigherLevel") };
                        miMove.Click += (o, e) => {
                            if (EditMode != EditModeKind.All && EditMode != EditModeKind.FixedConditions) return;
                            condition.MoveToHigherLevel();
                        };
                        button.ContextMenu.Items.Add(miMove);
                    }
                }

                //MOVE UP-DOWN MENUITEMS
                button.ContextMenu.Items.Add(new Separator());
                var miMoveUp = new MenuItem();
                miMoveUp.Header = QueryPanel.Texts.Get("CmdMoveUp");
                miMoveUp.Click += (o, e) => {
                    if (EditMode == EditModeKind.All || EditMode == EditModeKind.FixedConditions) {
                        condition.MoveUp();
                    }
                };
                var miMoveDown = new MenuItem();
                miMoveDown.Header = QueryPanel.Texts.Get("CmdMoveDown");
                miMoveDown.Click += (o, e) => {
                    if (EditMode == EditModeKind.All || EditMode == EditModeKind.FixedConditions) {
                        condition.MoveDown();
                    }
                };
                button.ContextMenu.Items.Add(miMoveUp);
                button.ContextMenu.Items.Add(miMoveDown);

                //PARAMETERIZE
                button.ContextMenu.Items.Add(new Separator());
                var miParameterize = new MenuItem();
                miParameterize.Header = QueryPanel.Texts.Get("CmdToggleParameterization");
                miParameterize.IsCheckable = true;
                // Reflects the flag at build time.
                miParameterize.IsChecked = condition.IsParameterized;
                // No EditMode check, so this toggle works even in None; after flipping the flag it
                // calls condition.Changed().
                miParameterize.Click += (o, e) => {
                    condition.IsParameterized = !condition.IsParameterized;
                    condition.Changed();                    
                };
                button.ContextMenu.Items.Add(miParameterize);

                //TO WHERE
                var miIsInJoin = new MenuItem();
                miIsInJoin.Header = QueryPanel.Texts.Get("CmdToggleInJoin");
                miIsInJoin.IsCheckable = true;
                miIsInJoin.IsChecked = condition.IsInJoin;
                // Like parameterization, this toggle runs in every edit mode.
                miIsInJoin.Click += (o, e) => {
                    condition.IsInJoin = !condition.IsInJoin;
                    condition.Changed();
                };
                button.ContextMenu.Items.Add(miIsInJoin);
            }
        }

        /// <summary>
        /// A left click opens the menu directly below the button.
        /// </summary>
        private void OnButtonClick(object sender, RoutedEventArgs e) {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.OpenWithCaution();
        }
    }
}
