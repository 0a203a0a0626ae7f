/*
 * Declares nine named enum values numbered consecutively from zero to eight.
 */
namespace JalneLor.App.ViewModels;

public enum Step
{
    Modele = 0,
    Evidage = 1,
    Nids = 2,
    Sertis = 3,
    Decoupe = 4,
    Tiges = 5,
    Simulation = 6,
    Coulee = 7,
    Export = 8,
}
