namespace CLI
{
    /// <summary>
    /// The converter's settings, read from settings.json beside the program.
    /// </summary>
    public class ConverterSettings
    {
        public bool VerboseNetwork { get; set; }
        public bool EqualizePartitions { get; set; }
    }
}
