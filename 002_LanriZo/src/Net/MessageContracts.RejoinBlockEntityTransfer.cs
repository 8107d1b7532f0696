#nullable enable
using Google.Protobuf;
using Engine;
using Game;
using LanriZo.Protocol;
using LanriZo.Text;

namespace LanriZo.Net
{
}
