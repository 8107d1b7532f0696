#nullable enable
using Google.Protobuf;
using Engine;
using Game;
using LanriZo.Protocol;

namespace LanriZo.Net
{
}
