/*
 * Immutable value holding a source, position and offset range; the constructor rejects a null or
 * empty source, but default() still has a null Source.
 */
using System;
using Engine;
namespace LanriZo.Terrain;
public readonly struct ClientMovingBlockSetRef
{
    public ClientMovingBlockSetRef(string source,Vector3 position,Point3 minOffset,Point3 maxOffset)
    {
        if(string.IsNullOrEmpty(source))throw new ArgumentException("source 不能为空",nameof(source));
        Source=source;Position=position;MinOffset=minOffset;MaxOffset=maxOffset;
    }
    public string Source{get;}
    public Vector3 Position{get;}
    public Point3 MinOffset{get;}
    public Point3 MaxOffset{get;}
}
