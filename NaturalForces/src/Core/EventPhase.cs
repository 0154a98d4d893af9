/*
 * Phases of an event in the order they occur, with None as the default value.
 */
namespace NaturalForces.Core;

public enum EventPhase { None, Omens, Intensify, Peak, Fading, Recovery }
