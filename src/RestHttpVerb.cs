namespace MainProxy
{
    /// <summary>
    /// A REST hívások HTTP igéi.
    /// </summary>
    public enum RestHttpVerb
    {
        GET,
        POST,
        PUT,
        DELETE
    }
}
