using System.Windows.Forms;
using AirfoilServer.IPNetworking;
using System.Runtime.CompilerServices;
using AirfoilServer.AirTunes;
using AirfoilServer.Glue;

namespace AirfoilServer.GUI {
}
