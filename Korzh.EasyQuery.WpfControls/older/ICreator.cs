namespace Korzh.EasyQuery.WpfControls {
    /// <summary>
    /// Factory for XElement instances, identified by TagName.
    /// </summary>
    public interface ICreator {
        XElement Create();

        string TagName {get;}
    }
}
