namespace UI
{
    /// <summary>
    /// What the map view is opened for: picking an area to import or only a location.
    /// </summary>
    public enum MapViewMode
    {
        Default,
        Import,
        SelectLocation,
    }
}
