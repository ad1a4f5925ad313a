namespace Korzh.EasyQuery.WinControls
{
    /// <summary>Represents the method that handles the ContentChanged event.</summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/ContentChangedEventHandler/*'/>
    public delegate void ContentChangedEventHandler(object sender, ContentChangedEventArgs e);
}
