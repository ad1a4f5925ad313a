using System.Collections.Generic;

namespace Korzh.EasyQuery.WpfControls
{
    /// <summary>
    /// A node of the entities tree that is dragged onto the panels ("myFormat" data).
    /// Data holds the Entity or EntityAttr; Children are the nodes under an entity.
    /// </summary>
    public class CheckedEntity
    {
        public CheckedEntity(CheckedEntity parent, object data)
        {
            Parent = parent;
            Data = data;
            Children = new List<CheckedEntity>();
        }

        public CheckedEntity Parent { get; private set; }

        public object Data { get; private set; }

        public IList<CheckedEntity> Children { get; private set; }
    }
}
