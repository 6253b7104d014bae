namespace VelviRio.Properties
{
    /// <summary>
    /// The strings of SmartIntego.Properties.Resources under the name VelviRio code reads.
    /// </summary>
    public class Resources : SmartIntego.Properties.Resources
    {
    }
}
