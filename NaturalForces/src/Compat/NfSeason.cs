/*
 * Four seasons, declared in yearly order from spring to winter.
 */
namespace NaturalForces.Compat;

public enum NfSeason { Spring, Summer, Fall, Winter }
