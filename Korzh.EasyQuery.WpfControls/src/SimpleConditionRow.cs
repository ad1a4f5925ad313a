/*
 * Renders one simple query condition as a row of inline elements laid out by its operator's
 * display format: a numbered condition button, then one element per format token. Operator tokens
 * become an operator list; expression tokens become the base-attribute picker, an attribute picker
 * or a value editor taken from the attribute's ValueEditor; constant tokens become fixed text.
 * Child edits bubble up as XElement.ValueChangedEvent to one handler, which maps each element back
 * to its expression position with GetExpressionIndex and writes the value into the condition,
 * subject to EditMode. Right-clicking an operand element opens a menu that swaps that expression
 * for a constant, an attribute or a parent-query attribute, and custom value editors ask for
 * values through the bubbling ValueRequest routed event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

using Korzh.EasyQuery.Shared;

namespace Korzh.EasyQuery.WpfControls
{
    /*! <summary>A render class for <see cref="Korzh.EasyQuery.SimpleCondition"/>.</summary> */
    public class SimpleConditionRow : XRow
    {
        /// <summary>
        /// Assigned only when the display format has an operator token; it stays null otherwise.
        /// </summary>
        private ListXElement operat;
        /// <summary>
        /// Assigned only when the display format references the base expression; it stays null
        /// otherwise.
        /// </summary>
        private ListXElement baseExpr;

        public EditModeKind EditMode { 
            get; 
            set; 
        }

        /// <summary>
        /// Each level adds 40 to the left margin, so level 2 shifts the row 80 units to the right
        /// of its existing margin.
        /// </summary>
        public SimpleConditionRow(int level, SimpleCondition condition, EditModeKind mode)
        {
            EditMode = mode;

            Level = level;
            Margin = new Thickness(Margin.Left + Level * 40, Margin.Top, Margin.Right, Margin.Bottom);
            Condition = condition;

            var button = new ConditionButton(condition, EditMode);
            button.Text = Condition.FullNum;
            button.Value = Condition.FullNum;
            button.Margin = new Thickness(7, 0, 0, 0);
            button.Background = Brushes.Lime;
            
            Elements.Add(button);
            
           
            // The operator's DisplayFormat drives the element layout; Next advances one token per
            // loop pass until the format is used up.
            DisplayFormatParser parser = new DisplayFormatParser();
            parser.Start(Condition.Operator.DisplayFormat);
          
            // Counts expression tokens in format order, the base expression included, and is
            // passed to CreateXElement as the operand index for both GetValueEditor and
            // Expressions.
            int iconst = 0;
            while(parser.Next()) 
            {
                switch(parser.Token) 
                {
                    case DisplayFormatParser.TokenType.Operator:
                        operat = new ListXElement();;
                        operat.Value = Condition.Operator.ID;
                        operat.Text = Condition.Operator.MainText;
                        
                        // Offers each operator the base attribute supports; the list's Value is an
                        // operator ID, which the handler later resolves through Model.Operators.
                        foreach(Operator op in Condition.BaseAttr.Operations) 
                        {
                            ValueItem vl = new ValueItem(op.ID, op.Caption);
                            operat.Items.Add(vl);
                        }
                        
                        Elements.Add(operat);
                        
                        break;
                    case DisplayFormatParser.TokenType.Expression:
						// ExprNum is 1-based: a token numbered 2 maps to Expressions[1].
						EqExpression expr = Condition.Expressions[parser.ExprNum-1];
						// Reference equality singles out the base expression, which gets the whole
						// model attribute tree instead of a value editor.
						if(expr == Condition.BaseExpr) 
						{
							baseExpr = new ListXElement();
							baseExpr.Value = Condition.BaseExpr.Value;
							baseExpr.Text = Condition.BaseExpr.Text;

							FillElementByEntityTree(baseExpr);
							Elements.Add(baseExpr);
						}
						else 
						{
							XElement xel;
							if(expr is EntityAttrExpr)
							{
								xel = new ListXElement();
								xel.Text = expr.Text;
								xel.Value = expr.Value;
								
								var epexpr = expr as EntityAttrExpr;
								// Parent-query attributes are offered only when the expression is
								// marked as a parent expression and the parent query's root entity
								// is not empty; otherwise the current model's tree is used.
								if (epexpr.IsParentExpr && !condition.Query.GetParentQueryRootEntity().IsEmpty)
								{
									FillParentElementByEntityTree(xel as ListXElement);
		                        }
								else
								{
									FillElementByEntityTree(xel as ListXElement);
								}
								
							} 
							else 
							{
								xel = CreateXElement(iconst);
								
								// Subquery elements get the condition's query and are also kept
								// out of the type-switch menu below.
								if (xel is SubQueryXElement)
								{
									((SubQueryXElement)xel).ParentQuery = condition.Query;
								}

								// Empty or whitespace text shows the localized "StrClickHere"
								// prompt while Value keeps the stored value.
								xel.Text = string.IsNullOrWhiteSpace(expr.Text) ? QueryPanel.Texts.Get("StrClickHere") : expr.Text;
								xel.Value = expr.Value;
							
							}
							if (!(xel is SubQueryXElement))
							{
								xel.ToolTip = QueryPanel.Texts.Get("CmdSwitchConditionType");

								// Runs on right-button press and opens the type-switch context
								// menu.
								xel.PreviewMouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(xElementClickedHoldingCtrl);
							}
							
							Elements.Add(xel);
						}

                        iconst++;
                        break;
                    // Literal text between operands; these exact XElement instances are what
                    // GetExpressionIndex skips when counting operands.
                    case DisplayFormatParser.TokenType.ConstantValue:
                        XElement el = new XElement();
                        el.Text = parser.TokenText;
                        el.Value = parser.TokenText;

                        Elements.Add(el);

                        break;
                }
            }

            // Conditions flagged IsInJoin get the system info brush as background; the rest are
            // transparent.
            if (Condition.IsInJoin)
            {
                ConditionBackground = SystemColors.InfoBrush;
            }
            else
            {
                ConditionBackground = Brushes.Transparent;
            }
          
            this.AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnXElementValueChanged));
        }

        //check if entites are defined in given list
        private bool AreAnyEntitesDefined(IList<Entity> list)
        {
            return list != null && list.Count > 0;
        }
        

        /// <summary>
        /// Builds a new menu on each press; every item's Tag holds the pressed element, and each
        /// click replaces the matching entry in Condition.Expressions rather than editing the
        /// element, after checking that the element still belongs to this row and is not a subquery
        /// editor.
        /// </summary>
        private void xElementClickedHoldingCtrl(object sender, MouseButtonEventArgs args)
        {
            // In None and ValuesOnly modes the menu is not shown at all.
            if (EditMode == EditModeKind.None || EditMode == EditModeKind.ValuesOnly) return;

            var contextMenu = new ContextMenu();
            var constantValue = new MenuItem()
            {
                Header = QueryPanel.Texts.Get("ConditionTypeConstant"),
                Tag = sender
            };

            var attr = new MenuItem()
                {
                    Header = QueryPanel.Texts.Get("ConditionTypeAttribute"),
                    Tag = sender
                };

            attr.Click += (o, e) =>
            {
                var client = attr.Tag as XElement;
                
                if (this.Elements.IndexOf(client) != -1 && !(client is SubQueryXElement))
                {
                    var index = GetExpressionIndex(client);

                    // The new attribute expression starts on the condition's base attribute.
                    this.Condition.Expressions[index] = Condition.Query.CreateEntityAttrExpr(Condition.Model, Condition.BaseAttr);
                }
            };

            constantValue.Click += (o, e) =>
            {
                var client = attr.Tag as XElement;
                if (this.Elements.IndexOf(client) != -1 && !(client is SubQueryXElement))
                {
                    var index = GetExpressionIndex(client);
                    // The new constant takes the base expression's data type.
                    this.Condition.Expressions[index] = new ConstExpr(Condition.BaseExpr.DataType);
                }
            };

            contextMenu.Items.Add(constantValue);
            contextMenu.Items.Add(attr);

            // Only offered when the query has a non-empty parent root entity; the new expression
            // starts on that entity's first leaf attribute.
            if (!Condition.Query.GetParentQueryRootEntity().IsEmpty)
            {
                var parentAttrMenuItem = new MenuItem()
                {
                    Header = QueryPanel.Texts.Get("ConditionTypeParentAttribute"),
                    Tag = sender
                };

                parentAttrMenuItem.Click += (o, e) =>
                    {
                        var client = attr.Tag as XElement;
                        if (this.Elements.IndexOf(client) != -1 && !(client is SubQueryXElement))
                        {
                            var index = GetExpressionIndex(client);
                            this.Condition.Expressions[index] = Condition.Query.CreateParentEntityAttrExpr(Condition.Model, GetFirstParentAttr());
                        }
                    };

                contextMenu.Items.Add(parentAttrMenuItem);


            }

            // Opened directly in code; the menu is not attached to the element's ContextMenu
            // property.
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Turns a position in Elements into a position in Condition.Expressions by subtracting
        /// each earlier element that is not an operand: the operator list, plain XElement text and
        /// the ConditionButton. For Elements [button, baseExpr, operator, value1, "and", value2],
        /// value2 sits at 5 with button, operator and "and" before it, so it maps to
        /// Expressions[2]. An element not in Elements yields -1, since the loop then never runs.
        /// </summary>
        private int GetExpressionIndex(XElement xElement)
        {
            int index = this.Elements.IndexOf(xElement);

            int max = index;

            for (int i = 0; i < max; i++)
            {
                XElement el = this.Elements[i];
                // The exact type check matches only plain XElement, so subclasses such as
                // ListXElement and EditXElement count as operands.
                if (el == operat || el.GetType() == typeof(XElement) || el is ConditionButton)
                {
                    index--;
                }
            }

            return index;
        }

        private EntityAttr GetFirstParentAttr()
        {
            return Condition.Query.GetParentQueryRootEntity().GetFirstLeaf();
        }

        /// <summary>
        /// Replaces the items with the data-model tree built by SharedMethods; the element's Value
        /// and Text are left as they were.
        /// </summary>
        private void FillElementByEntityTree(ListXElement element)
        {
            element.Items.Clear();
            element.Items = SharedMethods.CreateQPValueItemsFromDataModel(this.Condition.Model);
        }

        /// <summary>
        /// Lists each sub-entity of the parent query's root entity; the root's own attributes are
        /// not added, and an empty root leaves the list unchanged.
        /// </summary>
        private void FillParentElementByEntityTree(ListXElement element)
        {
            var parentEntity = Condition.Query.GetParentQueryRootEntity();
            if (parentEntity.IsEmpty)
            {
                return;
            }

            foreach (var item in parentEntity.SubEntities)
            {
                FillParentValueItemList(item, element.Items);
            }
        }

        /// <summary>
        /// Recursive: an entity's attributes become selectable items keyed by ID, and each
        /// sub-entity with UseInConditions becomes a group holding its own attributes and groups. A
        /// group that ends up with no children is dropped, so branches without attributes never
        /// appear.
        /// </summary>
        private void FillParentValueItemList(Entity entity, ValueItemList items)
        {
            foreach (var item in entity.Attributes)
            {
                var vi = new ValueItem(item.ID, item.Caption);
                items.Add(vi);
            }

            foreach (var item in entity.SubEntities.Where(e => e.UseInConditions))
            {
                var vi = new ValueItem(item.Name);
                vi.Children = new ValueItemList();

                FillParentValueItemList(item, vi.Children);

                if (vi.Children.Count > 0)
                {
                    items.Add(vi);
                }
            }
        }

        /// <summary>
        /// In None mode nothing is copied from any element, though Condition.Changed is still
        /// called; other modes filter by source element before writing into the condition.
        /// </summary>
        private void OnXElementValueChanged(object sender, RoutedEventArgs e)
        {
            if (EditMode == EditModeKind.None) 
            {
                Condition.Changed();
                return;
            }
            if (e.OriginalSource == operat)
            {
                if (EditMode == EditModeKind.ValuesOnly)
                {
                    Condition.Changed();
                    return;
                }

                // The list Value is an operator ID; the shown text is then reset from the list
                // item's Caption to the operator's MainText.
                Condition.Operator = Condition.Model.Operators.FindByID(operat.Value);
                operat.Text = Condition.Operator.MainText;
            }
            else if (e.OriginalSource == baseExpr)
            {
                if (EditMode == EditModeKind.FixedExpressions 
                    || EditMode == EditModeKind.ValuesOnly)
                {
                    Condition.Changed();
                    return;
                }
                
                Condition.BaseExpr.Value = baseExpr.Value;
                Condition.BaseExpr.Text = baseExpr.Text;
            }
            else
            {
                // Any other source is treated as an operand element; events from elements that are
                // not direct members of Elements are ignored.
                XElement xElement = (XElement)e.OriginalSource;
                if (Elements.IndexOf(xElement) == -1) return;
                var index = GetExpressionIndex(xElement);
                Condition.Expressions[index].Value = xElement.Value;
                Condition.Expressions[index].Text = xElement.Text;
            }
        }
        
        /// <summary>
        /// When the base expression is an attribute, the editor comes from GetValueEditor for the
        /// current operator and operand position; otherwise a plain EditXElement is used.
        /// </summary>
        private XElement CreateXElement(int operandIndex)
        {
            if (Condition.BaseExpr is EntityAttrExpr)
            {
                EntityAttrExpr entityAttrExpr = (EntityAttrExpr)Condition.BaseExpr;
                EntityAttr entityAttr = entityAttrExpr.Attribute;
                ValueEditor valueEditor = entityAttr.GetValueEditor(Condition.Operator, operandIndex);
               
                CustomValueEditor cve = valueEditor as CustomValueEditor;

                XElement element = CreateElementByXmlText(valueEditor.XmlDefinition);
                EqExpression valueExpr = Condition.Expressions[operandIndex];
                // For custom editors a mouse-up raises ValueRequest with the current value, text
                // and data, then writes into the expression whatever value and text the event args
                // hold after the handlers ran.
                if (cve != null)
                {
                    element.PreviewMouseUp += (o, e) => 
                    {
                        ValueRequestEventArgs r = new ValueRequestEventArgs(Condition, element.Value, element.Text, element.Data, ValueRequestEvent);
                        RaiseEvent(r);
                        valueExpr.SetContent(r.Value, r.Text);
                    };
                }
                return element;
            }
            else
            {
                return new EditXElement();
            }
        }

        
        #region Properties

        public SimpleCondition Condition
        {
            get { return (SimpleCondition)GetValue(ConditionProperty); }
            set { SetValue(ConditionProperty, value); }
        }

        public static readonly DependencyProperty ConditionProperty;

        public Brush ConditionBackground
        {
            get { return (Brush)GetValue(ConditionBackgroundProperty); }
            set { SetValue(ConditionBackgroundProperty, value); }
        }

        /// <summary>
        /// Bubbles up from the row, so a container can handle requests for every row.
        /// </summary>
        public static readonly RoutedEvent ValueRequestEvent; //ValueRequest event for value editors

        public event ValueRequestEventHandler ValueRequest
        {
            add { AddHandler(ValueRequestEvent, value); }
            remove { RemoveHandler(ValueRequestEvent, value); }
        }

        public static readonly DependencyProperty ConditionBackgroundProperty;

        #endregion
        protected XElement CreateElementByXmlText(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // LoadXml throws XmlException on malformed XML, so a bad XmlDefinition makes row
            // construction fail.
            doc.LoadXml(xml);

            return CreateElementByXmlNode(doc.DocumentElement);
        }

        protected XElement CreateElementByXmlNode(XmlNode node)
        {
            // The root element's local name picks the XElement subclass, and the element then
            // reads its settings from that node.
            XElement element = XElement.Create(node.LocalName);
            element.ParseXmlNode(node);
            return element;
        }

        static SimpleConditionRow()
        {
            // Makes WPF look up the default style keyed by this type rather than by XRow.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SimpleConditionRow), new FrameworkPropertyMetadata(typeof(SimpleConditionRow)));
            ConditionProperty = DependencyProperty.Register("Condition", typeof(SimpleCondition), typeof(SimpleConditionRow));
            ConditionBackgroundProperty = DependencyProperty.Register("ConditionBackground", typeof(Brush), typeof(SimpleConditionRow));
            
            ValueRequestEvent = EventManager.RegisterRoutedEvent("ValueRequest",
                RoutingStrategy.Bubble, typeof(ValueRequestEventHandler),
                typeof(SimpleConditionRow));
        }
    }
}
