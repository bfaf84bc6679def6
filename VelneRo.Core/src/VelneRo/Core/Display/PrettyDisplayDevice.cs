/*
 * Holds one display's ids, adapter, name, key, resolution, orientation and internal flag as plain
 * settable properties with no behaviour.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelneRo.Core.Display
{
    internal class PrettyDisplayDevice
    {
        public string? Id { get; set; }
        public string AdapterName { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public string DeviceString { get; set; }
        public int ResolutionX { get; set; }
        public int ResolutionY { get; set; }
        public uint Orientation { get; set; }
        public bool IsInternal { get; set; }
    }
}
