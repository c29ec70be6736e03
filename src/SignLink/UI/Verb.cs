namespace SignLink.UI
{
    // Which action a window's button triggers.
    internal enum Verb { None, Place, Put, Update, Refit, Apply }
}
