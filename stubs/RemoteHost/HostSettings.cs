// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System.IO;
using System.Text.Json;

namespace RemoteHost
{
    /// <summary>
    /// The stand-in's settings file: where it listens, the user it accepts and the hosts and
    /// recordings it serves.
    /// </summary>
    public class HostSettings
    {
        public string Protocol { get; set; } = "TCP";
        public int Port { get; set; } = 2303;
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public string[] Hosts { get; set; } = new string[0];

        /// <summary>
        /// Those of the hosts that are Macs; the others are Windows hosts. Optional.
        /// </summary>
        public string[] MacHosts { get; set; } = new string[0];

        /// <summary>
        /// Those of the hosts whose console stays in DOS text mode; optional.
        /// </summary>
        public string[] DosHosts { get; set; } = new string[0];

        /// <summary>
        /// The text on the host's clipboard at start; optional.
        /// </summary>
        public string Clipboard { get; set; }

        /// <summary>
        /// Sign on through web pages the stand-in serves instead of with the user and password; optional.
        /// </summary>
        public bool WebSignOn { get; set; }

        /// <summary>
        /// The recordings of the host's desktop it serves by name; optional.
        /// </summary>
        public RecordingSettings[] Recordings { get; set; } = new RecordingSettings[0];

        /// <summary>
        /// The message a served host shows its viewer; optional.
        /// </summary>
        public HostMessageSettings HostMessage { get; set; }

        public static HostSettings Load(string path)
        {
            return JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(path));
        }
    }

    /// <summary>
    /// A recording: its name and its length in seconds.
    /// </summary>
    public class RecordingSettings
    {
        public string Name { get; set; } = "";
        public int Length { get; set; }
    }

    /// <summary>
    /// A host message: its text, its buttons, and whether it waits for the host's permission.
    /// </summary>
    public class HostMessageSettings
    {
        public string Text { get; set; } = "";
        public bool Ok { get; set; }
        public bool Disconnect { get; set; }
        public bool WaitingForPermission { get; set; }
    }
}
