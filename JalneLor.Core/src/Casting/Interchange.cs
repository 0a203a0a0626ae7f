using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// One side a hidden face may point at.
public enum HiddenSide { Dessous, Dessus, Arriere, Avant, Gauche, Droite, VersLeCentre }

/// How a setting bears down on the model.
public enum SettingStyle { Griffes, Grains, SansGriffe, FilBlanc }

public enum FeedIssue { Unfed, Shrinkage, Misrun }
