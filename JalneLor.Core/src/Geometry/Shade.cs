namespace JalneLor.Core.Geometry;

/// <summary>Материал: диффуз, блик, сила блика, самосвечение и непрозрачность.</summary>
public readonly record struct Shade(Vec3 Diffuse, Vec3 Specular, double Power, Vec3 Emissive, double Opacity)
{
	/// <summary>Видна ли окраска: непрозрачность больше 0.03.</summary>
	public bool Visible => Opacity > 0.03;
}
