using System.ComponentModel;

namespace JalneLor.Core;

/// <summary>Objet pour la liaison de l'interface : lève le changement seulement quand la valeur change vraiment.</summary>
public abstract class Observable : INotifyPropertyChanged
{
  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>
  /// Returns false and raises nothing when the default equality comparer finds the values equal.
  /// The name defaults to the calling property.
  /// </summary>
  protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
  {
    if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
    field = value;
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    return true;
  }

  /// <summary>
  /// For properties whose value is derived rather than stored through `Set`.
  /// </summary>
  protected void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
