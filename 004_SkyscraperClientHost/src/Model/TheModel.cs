namespace SkyscraperClientHost.Model
{
    public enum DefaultValueTypeModel
    {
        Enabled,
        Disabled
    }

    /// <summary>
    /// Holds the dialog result. Both properties keep their defaults, null and Enabled, until OK is
    /// pressed.
    /// </summary>
    public class TheModel
    {
        // Note: the Properties created in C# match the 
        // Bindings in the XAML for automatic
        // two-way updates from view to and from model.
        public string FeatureName
        {
            get; set;
        }
        public DefaultValueTypeModel DefaultValue
        {
            get; set;
        }
    }
}
