using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// One side a hidden face may point at.
public enum HiddenSide { Dessous, Dessus, Arriere, Avant, Gauche, Droite, VersLeCentre }

/// Storage behind the interchange format — the library writes no files.
public interface IProjectStore
{
    bool Has(string name);
    /// <summary>
    /// The store supplies the stream and passes it to the callback, which fills it under the given
    /// name.
    /// </summary>
    void Write(string name, Action<Stream> write);
    Stream Read(string name);
}

/// How a setting bears down on the model.
public enum SettingStyle { Griffes, Grains, SansGriffe }

public enum FeedIssue { Unfed, Shrinkage, Misrun }
