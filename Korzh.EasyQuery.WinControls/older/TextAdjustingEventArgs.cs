namespace Korzh.EasyQuery.WinControls
{
    /// <summary>Represents the method that will handle the <see cref="TextBoxInplace.TextAdjusting"/> event.</summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/TextAdjustingEventHandler/*'/>
    public delegate void TextAdjustingEventHandler(object sender, TextAdjustingEventArgs e);
}
