/*
 * Lets a caller build a new XElement and read its TagName.
 */
namespace Korzh.EasyQuery.WpfControls
{
    public interface ICreator
    {
        XElement Create();
        string TagName { get; }
    }
}
