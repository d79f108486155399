namespace PowerPhone.ViewModel
{
    /// <summary>
    /// Tells the view whether the verbose log or the call list is shown
    /// </summary>
    public delegate void ChangeLogControl(object sender, bool logVerbose);
}
