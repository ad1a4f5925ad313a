/*
 * Builds one on-screen row for a simple query condition and writes the user's edits back into that
 * condition. Each constructor adds a numbered condition button and then walks the operator's
 * display format with DisplayFormatParser. Literal text becomes plain elements, the operator slot
 * becomes a list of the base attribute's operations, and each expression slot becomes either a
 * list of model attributes or a value editor built from an XML definition. Edits bubble up through
 * XElement.ValueChanged to OnXElementValueChanged, which applies them to Condition according to
 * EditMode. Ctrl+clicking an expression element opens a menu that replaces that expression with a
 * constant, attribute or parent-attribute expression.
 */
using System;
using System.Xml;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;
using DataModel;
using Query;
using Korzh.WpfControls;
using Korzh.EasyQuery.Shared;



namespace Korzh.EasyQuery.WpfControls
{
  
    /// <summary>
    /// The row's Elements collection holds its children in display order. GetExpressionIndex
    /// depends on that order to work out which expression a child element edits.
    /// </summary>
    public class SimpleConditionRow : XRow, IDisposable
    {
        /// <summary>
        /// Only the five-argument constructor sets this name, and it passes it on to sub-query
        /// elements. Otherwise it stays an empty string.
        /// </summary>
        public string TableName
        {
            get { return _tbname; }
            set { _tbname = value; }
        }

        /// <summary>
        /// Keeps a reference to the operator element so OnXElementValueChanged can recognise it as
        /// an event source and GetExpressionIndex can skip it when counting expressions.
        /// </summary>
        private ListXElement operat;   // oper элемент
        private ListXElement baseExpr; // basw_expr element

        /// <summary>
        /// This bubbling routed event is raised from CreateXElement when a custom value editor is
        /// clicked. It passes the condition and the element's current value and text to handlers
        /// above the row.
        /// </summary>
        public static readonly RoutedEvent ValueRequestEvent =
                               EventManager.RegisterRoutedEvent("ValueRequest", RoutingStrategy.Bubble,
                               typeof(ValueRequestEventHandler), typeof(SimpleConditionRow));

        public event ValueRequestEventHandler ValueRequest
        {
            add { base.AddHandler(ValueRequestEvent, value); }
            remove { base.RemoveHandler(ValueRequestEvent, value); }
        }

        /// <summary>
        /// Points the default style key at this type, so a theme style written for
        /// SimpleConditionRow is applied instead of the base row's style.
        /// </summary>
        static SimpleConditionRow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SimpleConditionRow),
                new FrameworkPropertyMetadata(typeof(SimpleConditionRow)));
        }

        /// <summary>
        /// Every shorter constructor forwards down a chain: no used tables, then EditModeKind.All.
        /// A null UsedTables turns off everything that needs table filtering.
        /// </summary>
        public SimpleConditionRow(int level, SimpleCondition condition)
            : this(level, condition, null)
        {
        }

        public EditModeKind EditMode { get; set; }

        /// <summary>
        /// Конструктор класса SimpleConditionRow (анализ format и создание соответсвующих математических строк)
        /// </summary>
        /// <param name="level"></param>
        /// <param name="condition"></param>
        public SimpleConditionRow(int level, SimpleCondition condition, TableList usedTables)
            : this(level, condition, usedTables, EditModeKind.All)
        {
        }
        /// <summary>
        /// Forwards to the constructor that also records a table name, using EditModeKind.All.
        /// </summary>
        public SimpleConditionRow(int level, SimpleCondition condition, TableList usedTables, string table_name)
            : this(level, condition, usedTables, table_name, EditModeKind.All) { }

        private string _tbname = string.Empty;
        /// <summary>
        /// Builds the row without a table name. Compared with the five-argument constructor, it
        /// sets up a sub-query element before filling in its text and does no duplicate-rule
        /// defaulting.
        /// </summary>
        public SimpleConditionRow(int level, SimpleCondition condition, TableList usedTables, EditModeKind mode)
        {
            EditMode = mode;
            UsedTables = usedTables;
            Level = level;
            // Indents each nesting level by 40 units. For example, level 2 adds 80 to the existing
            // left margin.
            Margin = new Thickness(Margin.Left + Level * 40, Margin.Top, Margin.Right, Margin.Bottom);
            Condition = condition;

            //Добавление элемента (номера выражения)
            ConditionButton cb = new ConditionButton(condition, EditMode)
            {
                Text = condition.FullNum,
                Value = condition.FullNum
            };
            cb.Margin = new Thickness(7, 0, 0, 0);
            Elements.Add(cb);

            // Each token of the operator's display format adds exactly one element, in order. The
            // elements therefore appear in the same sequence as the format text.
            DisplayFormatParser parser = new DisplayFormatParser();
            parser.Start(Condition.Operator.DisplayFormat);
            while (parser.Next())
            {
                if (parser.Token == DisplayFormatParser.TokenType.OperSubstitution)
                {
                    operat = new ListXElement();
                    operat.Value = Condition.Operator.ID;
                    operat.Text = Condition.Operator.MainText;

                    // The dropdown lists every operation the base attribute allows, with the
                    // operation ID as the value and its caption as the visible text.
                    foreach (Operator op in condition.BaseAttr.Operations)
                    {
                        ValueItem opItem = new ValueItem(op.ID, op.Caption);
                        operat.Items.Add(opItem);
                    }
                    Elements.Add(operat);
                }
                else if (parser.Token == DisplayFormatParser.TokenType.ExprSubstitution)
                {
                    // ExprNum is one-based, so ExprNum 2 reads Expressions[1].
                    Expression expr = Condition.Expressions[parser.ExprNum - 1];
                    // The base expression always gets a list of model attributes, whatever its
                    // type.
                    if (expr == Condition.BaseExpr)
                    {
                        baseExpr = new ListXElement();
                        baseExpr.Value = Condition.BaseExpr.Value;
                        baseExpr.Text = Condition.BaseExpr.Text;
                        FillElementByEntityTree(baseExpr);

                        Elements.Add(baseExpr);
                    }
                    else
                    {
                        XElement xe;
                        // This kind needs UsedTables, because filling the list and its filtering
                        // both look tables up in it. When UsedTables is null, the expression falls
                        // through to the later checks.
                        if (expr is ParentEntityAttrExpr && UsedTables != null)
                        {
                            xe = new ListXElement();
                            xe.Text = expr.Text;
                            xe.Value = expr.Value;
                            FillParentElementByEntityTree((ListXElement)xe);
                            xe.ToolTip = QueryPanel.Texts.Get("CmdSwitchConditionType");
                            xe.MouseUp += xElementClickedHoldingCtrl;
                        } else
                        if (expr is EntityAttrExpr)
                        {
                            xe = new ListXElement();
                            xe.Text = expr.Text;
                            xe.Value = expr.Value;
                            FillElementByEntityTree((ListXElement)xe);
                        }
                        else
                        {
                            xe = CreateXElement();
                            // A sub-query element receives the model and the tables the outer
                            // query already uses. Its condition changes are also forwarded to the
                            // outer query, so edits inside it are reported as changes of this
                            // query too.
                            if (xe is SubQueryXElement)
                            {
                                (xe as SubQueryXElement).Model = condition.Model;
                                (xe as SubQueryXElement).UsedTables = Condition.Query.GetUsedTables();
                                    (xe as SubQueryXElement).Query.ConditionsChanged += (o, e) =>
                                        {
                                            Condition.Query.OnSubQueryConditionsChanged(e);
                                        };
                            }

                            // A blank text or blank value shows the localized placeholder. The
                            // element's Value still holds the raw expression value.
                            xe.Text = string.IsNullOrWhiteSpace(expr.Text) || string.IsNullOrWhiteSpace(expr.Value) ?
                                             QueryPanel.Texts.Get("StrClickHere") : expr.Text;
                            xe.Value = expr.Value;
                        }
                        if (!(xe is SubQueryXElement)) {
                            xe.ToolTip = QueryPanel.Texts.Get("CmdSwitchConditionType");
                            // Removing the handler before adding it keeps a single subscription,
                            // even for the parent-attribute branch that has already attached it
                            // once.
                            xe.MouseUp -= xElementClickedHoldingCtrl;
                            xe.MouseUp += xElementClickedHoldingCtrl;
                        }
                        
                        Elements.Add(xe);
                    }
                }
                else if (parser.Token == DisplayFormatParser.TokenType.Text)
                {
                    // Literal text from the format becomes a plain XElement. GetExpressionIndex
                    // identifies these by their exact type and skips them.
                    XElement xe = new XElement();
                    xe.Text = parser.TokenText;
                    xe.Value = parser.TokenText;
                    Elements.Add(xe);
                }
            }

            // One handler on the row catches ValueChanged bubbling up from every child element.
            AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnXElementValueChanged));
        }
        /// <summary>
        /// Same as the four-argument constructor, plus TableName, which is passed on to sub-query
        /// elements, and special defaults when the condition is a duplicate rule.
        /// </summary>
        public SimpleConditionRow(int level, SimpleCondition condition, TableList usedTables, string table_name, EditModeKind mode)
        {
            EditMode = mode;
            UsedTables = usedTables;
            TableName = table_name;
            Level = level;
            Margin = new Thickness(Margin.Left + Level * 40, Margin.Top, Margin.Right, Margin.Bottom);
            Condition = condition;

            //Добавление элемента (номера выражения)
            ConditionButton cb = new ConditionButton(condition, EditMode)
            {
                Text = condition.FullNum,
                Value = condition.FullNum
            };
            cb.Margin = new Thickness(7, 0, 0, 0);
            Elements.Add(cb);

            DisplayFormatParser parser = new DisplayFormatParser();
            parser.Start(Condition.Operator.DisplayFormat);
            while (parser.Next())
            {
                if (parser.Token == DisplayFormatParser.TokenType.OperSubstitution)
                {
                    operat = new ListXElement();
                    operat.Value = Condition.Operator.ID;
                    operat.Text = Condition.Operator.MainText;

                    foreach (Operator op in condition.BaseAttr.Operations)
                    {
                        ValueItem opItem = new ValueItem(op.ID, op.Caption);
                        operat.Items.Add(opItem);
                    }
                    Elements.Add(operat);
                }
                else if (parser.Token == DisplayFormatParser.TokenType.ExprSubstitution)
                {
                    Expression expr = Condition.Expressions[parser.ExprNum - 1];
                    if (expr == Condition.BaseExpr)
                    {
                        baseExpr = new ListXElement();
                        baseExpr.Value = Condition.BaseExpr.Value;
                        baseExpr.Text = Condition.BaseExpr.Text;
                        FillElementByEntityTree(baseExpr);

                        Elements.Add(baseExpr);
                    }
                    else
                    {
                        XElement xe;
                        if (expr is ParentEntityAttrExpr && UsedTables != null)
                        {
                            xe = new ListXElement();
                            xe.Text = expr.Text;
                            xe.Value = expr.Value;
                            FillParentElementByEntityTree((ListXElement)xe);
                            xe.ToolTip = QueryPanel.Texts.Get("CmdSwitchConditionType");
                            xe.MouseUp += xElementClickedHoldingCtrl;
                        }
                        else
                        if (expr is EntityAttrExpr)
                        {
                            xe = new ListXElement();
                            xe.Text = expr.Text;
                            xe.Value = expr.Value;
                            FillElementByEntityTree((ListXElement)xe);
                        }
                        else
                        {
                            xe = CreateXElement();
                            // For a duplicate rule, an empty expression value is replaced by "1"
                            // in both the element and the expression itself, so the condition is
                            // changed, not only the display. A null value does not match "" and
                            // goes to the else branch.
                            if (condition.Is_Duplicate_Rule)
                            {
                                if (expr.Value == "")
                                {
                                    xe.Text = "1";
                                    xe.Value = "1";
                                    expr.Text = "1";
                                    expr.Value = "1";
                                }
                                else
                                    if (xe.Text == null)
                                    {
                                        xe.Text = expr.Text;
                                        xe.Value = expr.Value;
                                    }
                            }
                            else
                            {
                                xe.Text = string.IsNullOrWhiteSpace(expr.Text) || string.IsNullOrWhiteSpace(expr.Value) ?
                                                 QueryPanel.Texts.Get("StrClickHere") : expr.Text;
                                xe.Value = expr.Value;
                            }
                            // A sub-query element here also gets this row's TableName on its inner
                            // query, in addition to the model, used tables and change forwarding.
                            if (xe is SubQueryXElement)
                            {
                                (xe as SubQueryXElement).Model = condition.Model;
                                (xe as SubQueryXElement).UsedTables = Condition.Query.GetUsedTables();
                                (xe as SubQueryXElement).Query.TableName = TableName;
                                (xe as SubQueryXElement).Query.ConditionsChanged += (o, e) =>
                                {
                                    Condition.Query.OnSubQueryConditionsChanged(e);
                                };
                            }
                        }
                        if (!(xe is SubQueryXElement))
                        {
                            xe.ToolTip = QueryPanel.Texts.Get("CmdSwitchConditionType");
                            xe.MouseUp -= xElementClickedHoldingCtrl;
                            xe.MouseUp += xElementClickedHoldingCtrl;
                        }

                        Elements.Add(xe);
                    }
                }
                else if (parser.Token == DisplayFormatParser.TokenType.Text)
                {
                    XElement xe = new XElement();
                    xe.Text = parser.TokenText;
                    xe.Value = parser.TokenText;
                    Elements.Add(xe);
                }
            }

            AddHandler(XElement.ValueChangedEvent, new RoutedEventHandler(OnXElementValueChanged));
        }

        #region Обработка события xElementClickedHoldingCtrl
        /// <summary>
        /// Обработчик события щелчка на элементе с нажатым Ctrl
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void xElementClickedHoldingCtrl(object sender, MouseButtonEventArgs args)
        {
            // A read-only or values-only row offers no way to switch the expression kind.
            if (EditMode == EditModeKind.None || EditMode == EditModeKind.ValuesOnly || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                return;
            }
            // The menu is built fresh on every qualifying click. Each item's Tag holds the element
            // that was clicked.
            ContextMenu menu = new ContextMenu();

            MenuItem menuConst = new MenuItem()
            {
                Header = QueryPanel.Texts.Get("ConditionTypeConstant"),
                Tag = sender
            };
            MenuItem menuAttr = new MenuItem()
            {
                Header = QueryPanel.Texts.Get("ConditionTypeAttribute"),
                Tag = sender
            };

            // Each menu action only runs while the clicked element is still in this row's
            // Elements, and never for sub-query elements.
            menuAttr.Click += (o, e) =>
            {
                XElement xe = (XElement)menuAttr.Tag;
                if (Elements.IndexOf(xe) != -1)
                {
                    if (!(xe is SubQueryXElement))
                    {
                        int exprIndex = GetExpressionIndex(xe);
                        // Replaces the whole expression object at the element's index, here with
                        // an attribute expression based on the condition's base attribute.
                        Condition.Expressions[exprIndex] = new EntityAttrExpr(Condition.Model, Condition.BaseAttr);
                    }
                }
            };

            menuConst.Click += (o, e) =>
            {
                XElement xe = (XElement)menuAttr.Tag;
                if (Elements.IndexOf(xe) != -1)
                {
                    if (!(xe is SubQueryXElement))
                    {
                        int exprIndex = GetExpressionIndex(xe);
                        // A constant expression takes its data type from the base expression, so
                        // the new value is typed like the attribute it is compared with.
                        Condition.Expressions[exprIndex] = new ConstExpr(Condition.BaseExpr.DataType);
                    }
                }
            };
            menu.Items.Add(menuConst);
            menu.Items.Add(menuAttr);

            // при условии что определены UsedTables
            // добавляем туда же родительский атрибут!
            if (UsedTables != null)
            {
                // This option is added only when UsedTables is set, because GetFirstParentAttr
                // filters attributes by those tables.
                MenuItem menuParentAttr = new MenuItem()
                {
                    Header = QueryPanel.Texts.Get("ConditionTypeParentAttribute"),
                    Tag = sender
                };
                menuParentAttr.Click += (o, e) =>
                {
                    XElement xe = (XElement)menuAttr.Tag;
                    if (Elements.IndexOf(xe) != -1)
                    {
                        if (!(xe is SubQueryXElement))
                        {
                            int exprIndex = GetExpressionIndex(xe);
                            // The new parent-attribute expression starts from GetFirstParentAttr,
                            // which can return null when no attribute matches.
                            Condition.Expressions[exprIndex] = new ParentEntityAttrExpr(Condition.Model, GetFirstParentAttr());
                        }
                    }
                };
                menu.Items.Add(menuParentAttr);
            }  // end parent attr
            // Opening the menu directly, without a placement target, shows it at the mouse
            // position.
            menu.IsOpen = true;
        }

        
        /// <summary>
        /// Converts an element's position in Elements to an index in Condition.Expressions by
        /// subtracting every earlier element that is not an expression. If the element is not in
        /// the row, IndexOf gives -1, the loop does not run, and -1 is returned.
        /// </summary>
        private int GetExpressionIndex(XElement xElement)
        {
            int index = Elements.IndexOf(xElement);

            // For example, with Elements [button, baseExpr, operat, value], the value element is
            // at 3. The button and operat come before it, so the result is 3 - 2 = 1. The
            // base-expression list is counted, because it is an expression.
            for (int i = 0, limit = index; i < limit; i++)
            {
                XElement xe = Elements[i];
                // The exact-type test matches only literal text elements. List, edit and sub-query
                // elements are subclasses and so are counted as expressions.
                if (xe == operat || xe.GetType() == typeof(XElement) || xe is ConditionButton)
                {
                    index--;
                }
            }

            return index;
        }
        /// <summary>
        /// Takes the first root sub-entity usable in conditions, then that entity's first attribute
        /// tied to a used table. The null-conditional returns null when there is no such entity or
        /// no such attribute.
        /// </summary>
        private EntityAttr GetFirstParentAttr()
        {
            return Condition.Model.EntityRoot.SubEntities.Where(entity => entity.UseInConditions)
                          .FirstOrDefault()
                          ?.Attributes.Where(a => IsAnyTableUsedByAttr(a))
                          .FirstOrDefault();
        }
        private void FillElementByEntityTree(ListXElement element)
        {
            element.Items.Clear();
            
            // The cleared list is then replaced by a new list built from the whole data model, so
            // the element ends up with the model's full attribute tree.
            element.Items = Condition.Model.CreateQPValueItemsFromDataModel();
        }
        /// <summary>
        /// Builds the parent-attribute choices from the entity root down, keeping only attributes
        /// whose tables appear in UsedTables.
        /// </summary>
        private void FillParentElementByEntityTree(ListXElement element)
        {
            element.Items.Clear();
            FillParentValueItemList(Condition.Model.EntityRoot, element.Items);
        }
        /// <summary>
        /// Recursive. Attributes become leaf items and sub-entities become group items with
        /// children, for example Orders &gt; Customer &gt; Name.
        /// </summary>
        private void FillParentValueItemList(Entity entity, ValueItemList items)
        {
            // добавляем все атрибуты данной сущности
            foreach (var attr in entity.Attributes.Where(a => a.UseInConditions && IsAnyTableUsedByAttr(a)))
            {
                ValueItem viAttr = new ValueItem(attr.ID, attr.Caption);
                items.Add(viAttr);
            }

            // добавляем все подчиненные сущности

            foreach (var subEntity in entity.SubEntities.Where(e => e.UseInConditions))
            {
                ValueItem item = new ValueItem(subEntity.Name);
                item.Children = new ValueItemList();

                FillParentValueItemList(subEntity, item.Children);
                // A sub-entity with no usable attributes anywhere beneath it is dropped, so the
                // tree never shows empty groups.
                if (item.Children.Count > 0)
                {
                    items.Add(item);
                }
            }
        }
        /// <summary>
        /// Функция проверяет входит ли какой либо из атрибутов
        /// </summary>
        /// <param name="attr"></param>
        /// <returns></returns>
        private bool IsAnyTableUsedByAttr(DataModel.EntityAttr attr)
        {
            // Virtual attributes never count as using a table, so they never appear in the
            // parent-attribute choices.
            if (attr.Kind == DataModel.EntAttrKind.Virtual)
            {
                return false;
            } 
            // True as soon as one of the attribute's tables is in UsedTables. An attribute with no
            // tables returns false.
            foreach (Table t in attr.Tables)
            {
                if (UsedTables.Contains(t))
                {
                    return true;
                }
            }

            return false;
        }
        
        #endregion

        /// <summary>
        /// Created and returns an XElement (EditXElement/ListXElement) based on the condition formats.
        /// </summary>
        /// <returns></returns>
        private XElement CreateXElement()
        {
            
            
            // A value editor is only looked up when the base expression is an attribute
            // expression. Any other base expression gets a plain edit box.
            if (Condition.BaseExpr is EntityAttrExpr)
            {
                EntityAttrExpr expr = (EntityAttrExpr)Condition.BaseExpr;
                EntityAttr attr = expr.Attribute;
                // The editor depends on both the attribute and the current operator, so the same
                // attribute can get different input controls for different operators.
                ValueEditor editor = attr.GetValueEditor(Condition.Operator);

                CustomValueEditor customEditor = editor as CustomValueEditor;

                // The editor's XmlDefinition is the source of the element tree. Malformed XML
                // makes LoadXml throw, and the exception escapes the constructor.
                XElement element = CreateElementByXmlText(editor.XmlDefinition);
                
                if (customEditor != null)
                {
                    // For a custom editor, each preview mouse-up raises ValueRequest with the
                    // element's current value and text, so a handler up the tree can supply the
                    // value.
                    element.PreviewMouseUp += (o, e) =>
                       {
                           ValueRequestEventArgs args = new ValueRequestEventArgs(Condition, element.Value, element.Text, string.Empty, ValueRequestEvent);
                           RaiseEvent(args);
                       };
                }
                return element;
            }

            return new EditXElement();
        }
        /// <summary>
        /// Current condition
        /// </summary>
        public SimpleCondition Condition
        {
            get { return (SimpleCondition)GetValue(ConditionProperty); }
            set { SetValue(ConditionProperty, value); }
        }
        /// <summary>
        /// Condition is a dependency property, so styles and bindings on the row can reach the
        /// current condition.
        /// </summary>
        public static readonly DependencyProperty ConditionProperty =
               DependencyProperty.Register("Condition", typeof(SimpleCondition), typeof(SimpleConditionRow));


        /// <summary>
        /// На основе строки с описанием xml-узлов возвращает дерево компонентов
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        protected XElement CreateElementByXmlText(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // A null XmlResolver stops LoadXml from fetching external DTDs or entities referenced
            // by the definition.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            return CreateElementByXmlNode(doc.DocumentElement);
        }

        /// <summary>
        /// На основе xml-узла (xmlNode) возвращает дерево компонентов
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected XElement CreateElementByXmlNode(XmlNode node)
        {
            // The node's local name decides which element type is created. Child nodes and
            // attributes are then read by ParseXmlNode.
            XElement element = XElement.Create(node.LocalName);

            ListXElement listElement = element as ListXElement;
            // Named lists are filled before ParseXmlNode runs, and only for list elements whose
            // node has a ListName attribute.
            if (listElement != null)
            {
                XmlAttribute listNameAttr = node.Attributes["ListName"];
                if (listNameAttr != null)
                {
                    AddItems(listNameAttr.Value, listElement);
                }
            }
            element.ParseXmlNode(node);
            return element;
        }

        /// <summary>
        /// When set, this is the set of tables the query already uses. It gates the
        /// parent-attribute features and is the filter in IsAnyTableUsedByAttr.
        /// </summary>
        public TableList UsedTables { get; set; }

        private void AddItems(string listName, ListXElement element)
        {
            // Three list names are filled here with fixed "${...}" macro values and localized
            // captions: two Boolean values, five special dates and four special times.
            if (listName == "BooleanValues")
            {

                element.Items.Add(new ValueItem("${true}", QueryPanel.Texts.Get("True")));
                element.Items.Add(new ValueItem("${false}", QueryPanel.Texts.Get("False")));
                return;
            }
            if (listName == "SpecDateValues")
            {

                element.Items.Add(new ValueItem("${Today}", QueryPanel.Texts.Get("Today")));
                element.Items.Add(new ValueItem("${Yesterday}", QueryPanel.Texts.Get("Yesterday")));
                element.Items.Add(new ValueItem("${Tomorrow}", QueryPanel.Texts.Get("Tomorrow")));
                element.Items.Add(new ValueItem("${FirstDayOfMonth}", QueryPanel.Texts.Get("FirstDayOfMonth")));
                element.Items.Add(new ValueItem("${FirstDayOfYear}", QueryPanel.Texts.Get("FirstDayOfYear")));
                return;
            }
            if (listName == "SpecTimeValues")
            {

                element.Items.Add(new ValueItem("${Now}", QueryPanel.Texts.Get("Now")));
                element.Items.Add(new ValueItem("${HourStart}", QueryPanel.Texts.Get("HourStart")));
                element.Items.Add(new ValueItem("${Midnight}", QueryPanel.Texts.Get("Midnight")));
                element.Items.Add(new ValueItem("${Noon}", QueryPanel.Texts.Get("Noon")));
                return; 
            }
            // Any other list name is resolved by raising ListRequestEvent from the element after
            // the row has loaded, when it can bubble to handlers above the row. Those handlers
            // fill element.Items.
            this.Loaded += (o, e) =>
                {
                    ListRequestEventArgs args = new ListRequestEventArgs(listName, element.Items, ListXElement.ListRequestEvent);
                    element.RaiseEvent(args);
                };
        }

        /// <summary>
        /// Writes each bubbled value change back into Condition. How much is written depends on
        /// EditMode and on which element raised the change.
        /// </summary>
        private void OnXElementValueChanged(object sender, RoutedEventArgs e)
        {
            // In EditModeKind.None nothing is copied into the condition. It is only told that
            // something changed.
            if (EditMode == EditModeKind.None)
            {
                Condition.Changed();
                return;
            }

            
            // Changing the operator looks it up in the model by ID and refreshes the element's
            // text from it. In ValuesOnly mode the condition is only told that something changed.
            if (e.OriginalSource == operat)
            {
                if (EditMode == EditModeKind.ValuesOnly)
                {
                    Condition.Changed();
                }
                else
                {
                    Condition.Operator = Condition.Model.Operators.FindByID(operat.Value);
                    operat.Text = Condition.Operator.MainText;
                }
            }
            else if (e.OriginalSource == baseExpr)
            {
                // The base expression can only be changed in modes other than FixedExpressions and
                // ValuesOnly. In those two modes the change is only reported.
                if (EditMode == EditModeKind.FixedExpressions || EditMode == EditModeKind.ValuesOnly)
                {
                    Condition.Changed();
                }
                else
                {
                    Condition.BaseExpr.Value = baseExpr.Value;
                    Condition.BaseExpr.Text = baseExpr.Text;
                }
            }
            else
            {
                XElement xe = (XElement)e.OriginalSource;
                // Values still equal to the localized placeholder text are not written. Other
                // values go into the expression matched by GetExpressionIndex.
                if (Elements.IndexOf(xe) != -1 && xe.Value != QueryPanel.Texts.Get("StrClickHere"))
                {
                    int exprIndex = GetExpressionIndex(xe);
                    Condition.Expressions[exprIndex].Value = xe.Value;
                    Condition.Expressions[exprIndex].Text = xe.Text;
                }
            }
        }

        public void Dispose() => handle.Dispose();
        System.Runtime.InteropServices.SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, true);

    }

}
