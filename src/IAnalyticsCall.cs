public interface IAnalyticsCall
{
    /// <summary>
    /// Indexer for the per-call parameters, keyed by parameter name.
    /// </summary>
    string this[string parameter] { get; set; }

    // Overridable params serve to override default metadata that normally sent alogn with calls in
    // case that platform-specific call params are differen't from all others. In such
    // cases SetOveride and RemoveOverride are applicable.        
    void SetOverride(string key, string value);
    void RemoveOverride(string key);

    /// <summary>
    /// Defaults to false when immediate is left out.
    /// </summary>
    void Send(bool immediate = false);
    /// <summary>
    /// The event type is passed in, so one call can be rendered as the URL of different event
    /// types.
    /// </summary>
    string ToURLString(AnalyticsEventType type);
}
