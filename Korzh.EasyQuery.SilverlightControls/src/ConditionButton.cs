/*
 * Shows a query condition as a button whose label is bound to the control's Text property, and
 * opens a popup command menu below that button when it is clicked. The menu is built once, when
 * the template is applied. Which items it contains depends on whether the condition is a
 * predicate, whether it is the query root, and on EditMode at that moment. Each item's handler
 * checks EditMode again when clicked, edits the condition tree through the Query and Parent
 * objects of the condition, and usually closes the popup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Korzh.EasyQuery.Linq;
using Korzh.EasyQuery.Silverlight;
using Korzh.EasyQuery.SilverlightControls;
using CultureInfo = System.Globalization.CultureInfo;

namespace Korzh.EasyQuery.SilverlightControls
{
    [DesignTimeVisible(false)]
    [TemplatePart(Name = "PART_Button", Type = typeof(Button))]
    public class ConditionButton : XElement
    {
        /// <summary>
        /// Template part found in OnApplyTemplate; stays null if the template has no PART_Button.
        /// </summary>
        private Button button;
        /// <summary>
        /// The condition the menu acts on, fixed at construction; every handler reads and edits the
        /// tree through it.
        /// </summary>
        private Condition condition;
        /// <summary>
        /// Created only when PART_Button exists, so OnButtonClick can rely on it being set.
        /// </summary>
        private System.Windows.Controls.Primitives.Popup popup;

        #region Constructor

        public ConditionButton(Condition condition, QueryPanel.EditModeKind mode)
        {
            EditMode = mode;
            // Makes the control look up its default style by this type, which is where the
            // PART_Button template is expected to come from.
            DefaultStyleKey = typeof(ConditionButton);
            this.condition = condition;
        }

        #endregion
        
        public QueryPanel.EditModeKind EditMode { get; set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The menu is rebuilt on every template application, so a re-templated control gets a
            // fresh popup and a new Click handler on the new button.
            AttachToVisualTree();
        }

        private void AttachToVisualTree()
        {
            // Without a matching Button part, the whole menu setup below is skipped and clicking
            // does nothing.
            button = GetTemplateChild("PART_Button") as Button;
            if (button != null)
            {
                Binding binding = new Binding("Text");
                binding.Source = this;
                button.SetBinding(ContentControl.ContentProperty, binding);
                
                popup = new System.Windows.Controls.Primitives.Popup();
                Border border = new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromArgb(255, 38, 128, 182)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(0, 10, 0, 10),
                    MinWidth = 120,
                    Background = new SolidColorBrush(Colors.White),
                    Opacity = 1
                };
                var panel = new StackPanel();
                border.Child = panel;
                popup.Child = border;

                // Creates a nested predicate under this condition's parent, or under the query
                // root when there is no parent. The new predicate gets link type And and then its
                // linking is set opposite to the parent. It is seeded with one simple condition on
                // the model's default attribute and that attribute's first operation.
                var addPredicateItem = new MenuItem { Text = LocResources.Texts.Get("CmdAddPredicateInto") };
                addPredicateItem.MouseLeftButtonDown += (o, e) =>
                {
                    if (EditMode != QueryPanel.EditModeKind.Regular)
                    {
                        popup.Close();
                        return;
                    }
                    Predicate parent = condition.Parent == null ? condition.Query.Root : condition.Parent; 
                    Predicate p = parent.AddPredicate(Condition.LinkType.And);
                    p.SetLinkingOppositeToParent(parent);
                    var attr = p.Query.Model.GetDefaultUICAttribute();
                    p.AddSimpleCondition(attr, attr.Operations[0]);
                    popup.Close();
                };
                // Creates a sibling simple condition on the same model and base attribute. It
                // copies the operator only when this condition is a SimpleCondition, and adds it
                // to the parent's Conditions, or to the root's when there is no parent.
                var addConditionItem = new MenuItem { Text = LocResources.Texts.Get("CmdAddNewCondition") };
                addConditionItem.MouseLeftButtonDown += (o, e) =>
                {
                    if (EditMode != QueryPanel.EditModeKind.Regular)
                    {
                        popup.Close();
                        return;
                    }
                    var expr = condition.Query.CreateEntityAttrExpr(condition.Model, condition.BaseAttr);
                    var c = condition.Query.CreateSimpleCondition();
                    c.BaseExpr = expr;
                    // A predicate is not a SimpleCondition, so for predicates the new condition
                    // keeps whatever operator CreateSimpleCondition gave it.
                    var simpleCond = condition as SimpleCondition;
                    if (simpleCond != null)
                        c.Operator = simpleCond.Operator;

                    if (condition.Parent != null)
                        condition.Parent.Conditions.Add(c);
                    else
                        condition.Query.Root.Conditions.Add(c);
                    popup.Close();
                };
                panel.Children.Add(addPredicateItem);
                panel.Children.Add(addConditionItem);

                // This item is added only when the menu is built, and only in Regular mode; its
                // click checks the mode again and, in Regular mode, does not close the popup.
                if (condition is Predicate && condition != condition.Query.Root && EditMode == QueryPanel.EditModeKind.Regular)
                {
                    var addPredicateCondItem = new MenuItem { Text = LocResources.Texts.Get("CmdAddConditionIntoPredicate") };
                    addPredicateCondItem.MouseLeftButtonDown += (o, e) =>
                    {
                        if (EditMode != QueryPanel.EditModeKind.Regular)
                        {
                            popup.Close();
                            return;
                        }
                        Predicate p = condition as Predicate;
                        var expr = condition.Query.CreateSimpleCondition();
                        expr.BaseExpr = condition.Query.CreateEntityAttrExpr(condition.Model, condition.BaseAttr);
                        p.Conditions.Add(expr);
                    };
                    panel.Children.Add(addPredicateCondItem);
                    // For a non-root predicate the sibling item is relabelled, because the new
                    // item now covers adding inside the predicate.
                    addConditionItem.Text = LocResources.Texts.Get("CmdAddConditionAfterPredicate");
                }

                // The root has no parent to remove it from or move it within, so delete and move
                // items appear only for non-root conditions.
                if (condition != condition.Query.Root)
                {
                    var deleteConditionItem = new MenuItem { Text = LocResources.Texts.Get("CmdDeleteCondition") };
                    deleteConditionItem.MouseLeftButtonDown += (o, e) =>
                    {
                        // Deleting is allowed only in Regular mode; in any mode the popup is
                        // closed afterwards.
                        if (EditMode == QueryPanel.EditModeKind.Regular)
                        {
                            condition.Parent.Conditions.Remove(condition);
                        }
                        popup.Close();
                    };
                    var moveUpConditionItem = new MenuItem { Text = LocResources.Texts.Get("CmdMoveUp") };
                    moveUpConditionItem.MouseLeftButtonDown += (o, e) =>
                    {
                        // Reordering is allowed in both Regular and FixedConditions modes, so a
                        // fixed set of conditions can still be rearranged.
                        if (EditMode == QueryPanel.EditModeKind.Regular || EditMode == QueryPanel.EditModeKind.FixedConditions)
                        {
                            condition.MoveUp();
                        }
                        popup.Close();
                    };
                    var moveDownConditionItem = new MenuItem { Text = LocResources.Texts.Get("CmdMoveDown") };
                    moveDownConditionItem.MouseLeftButtonDown += (o, e) =>
                    {
                        if (EditMode == QueryPanel.EditModeKind.Regular || EditMode == QueryPanel.EditModeKind.FixedConditions)
                        {
                            condition.MoveDown();
                        }
                        popup.Close();
                    };
                    
                    panel.Children.Add(deleteConditionItem);
                    // A thin grey rectangle separates the delete command from the two move
                    // commands.
                    panel.Children.Add(new Rectangle { Height = 2, Margin = new Thickness(10), Fill = new SolidColorBrush(Colors.LightGray)});
                    panel.Children.Add(moveUpConditionItem);
                    panel.Children.Add(moveDownConditionItem);
                }

                button.Click += OnButtonClick;
            }
        }

        void MouseDown(object sender, MouseButtonEventArgs e)
        {
            popup.Close();
        }

        /// <summary>
        /// Opens the popup directly below the button by mapping the button's bottom-left corner
        /// into root-visual coordinates. For example, a button at (50, 20) in the root with
        /// ActualHeight 24 maps (0, 24) to (50, 44), and those become the horizontal and vertical
        /// offsets.
        /// </summary>
        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            var hostContent = System.Windows.Application.Current.Host.Content;
            Point p = button.TransformToVisual(System.Windows.Application.Current.RootVisual).Transform(
                new Point(0, button.ActualHeight));
            popup.HorizontalOffset = p.X;
            popup.VerticalOffset = p.Y;
            popup.Open();
        }
    }
}
