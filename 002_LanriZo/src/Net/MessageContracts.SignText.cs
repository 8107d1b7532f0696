#nullable enable
using Google.Protobuf;
using LanriZo.Text;
using Key = Game.Key;

namespace LanriZo.Net
{
}
