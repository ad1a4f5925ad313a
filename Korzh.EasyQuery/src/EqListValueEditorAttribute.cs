/*
 * Marks a property for list-based value editing. ProcessEntityAttr gives an EntityAttr a new
 * default editor, assigns that editor an ID and limits its operations to list-style comparisons.
 */
using System;

namespace Korzh.EasyQuery
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EqListValueEditorAttribute: Attribute
    {

        public string Id { get; set; }

        public string ListName { get; private set; }

        public string SQL { get; set; }

        public EqListValueEditorAttribute(string listName = null)
        {
            ListName = listName;
        }

        public void ProcessEntityAttr(EntityAttr attr) {
            // A non-empty SQL takes precedence, so ListName is ignored whenever SQL is set.
            if (!string.IsNullOrEmpty(SQL)) {
                attr.DefaultEditor = new SqlListValueEditor() { SQL = SQL };
            } else {
                // With no ListName and an attr.ID of "Order.Status", the list name becomes
                // "LOOKUP:Order.Status".
                var list = ListName ?? string.Format("LOOKUP:{0}", attr.ID);
                attr.DefaultEditor = new CustomListValueEditor(list, "MENU");
            }
            attr.DefaultEditor.ID = string.IsNullOrEmpty(Id) ? "LVE_" + attr.ID : Id;
            // Clearing first leaves exactly these six operations.
            attr.Operations.Clear();
            attr.Operations.AddByIDs(attr.Model, "Equal,InList,NotEqual,NotInList,IsNull,NotNull");
        }

    }

    [AttributeUsage(AttributeTargets.Property)]
    [Obsolete("Use EqListValueEditorAttribute instead")]
    public class ListValueEditorAttribute : EqListValueEditorAttribute {
    }
}
