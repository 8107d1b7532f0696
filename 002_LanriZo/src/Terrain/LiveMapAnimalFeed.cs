/*
 * Copies the non-null animals from a source list into a reused target list in a fixed order (Key,
 * then X, Z, Y), keeps at most max of them, and reports through dropped how many were left out.
 */
using System;
using System.Collections.Generic;

namespace LanriZo.Terrain {
  public static class LiveMapAnimalFeed {
    public static int Fill(List<LiveMapAnimal> target, IReadOnlyList<LiveMapAnimal> source, int max, out int dropped) {
      if (target is null)
        throw new ArgumentNullException("target");
      target.Clear();
      dropped = 0;
      // A null or empty source leaves target cleared, returns 0 and sets dropped to 0.
      if (source is null || source.Count == 0)
        return 0;
      var sorted = new List<LiveMapAnimal>(source.Count);
      for (int i = 0; i < source.Count; i++)
        if (source[i] is not null)
          sorted.Add(source[i]);
      sorted.Sort((a, b) => {
        if (a.Key != b.Key)
          return a.Key.CompareTo(b.Key);
        if (a.X != b.X)
          return a.X.CompareTo(b.X);
        if (a.Z != b.Z)
          return a.Z.CompareTo(b.Z);
        return a.Y.CompareTo(b.Y);
      });
      // A zero or negative max keeps nothing, so every non-null animal counts as dropped. For
      // example, 10 animals with max 4 returns 4 and sets dropped to 6.
      int cap = max > 0 ? max : 0;
      int emit = Math.Min(sorted.Count, cap);
      for (int i = 0; i < emit; i++)
        target.Add(sorted[i]);
      dropped = sorted.Count - emit;
      return emit;
    }
  }
}
