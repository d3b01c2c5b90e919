namespace Mivotor.Chromeleon.DDK.IC.Common
{
    /// <summary>
    /// Name, unit and signal factor of a detector channel, as configured.
    /// </summary>
    public class ChannelParameters
    {
        public string Name { get; private set; }

        public string Unit { get; private set; }

        public float Factor { get; private set; }

        public ChannelParameters(string name, string unit, float factor)
        {
            Name = name;
            Unit = unit;
            Factor = factor;
        }
    }
}
