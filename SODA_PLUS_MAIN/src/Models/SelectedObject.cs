namespace SODA_PLUS_MAIN.Models
{
    /// <summary>
    /// The database object chosen in the left view
    /// </summary>
    public class SelectedObject
    {
        public string Name { get; set; } = string.Empty;
        public string Schema { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
    }
}
