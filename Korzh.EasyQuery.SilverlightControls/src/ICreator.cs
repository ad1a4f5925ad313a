/*
 * Contract for creating an XElement associated with a tag name.
 */
using System;

namespace Korzh.EasyQuery.SilverlightControls
{
    public interface ICreator
    {
        XElement Create();
        String TagName { get; }
    }
}
