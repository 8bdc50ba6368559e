/*
 * Thirteen trail kinds stored as a byte, numbered zero through twelve.
 */
namespace ArrowFlow.Core;

public enum TrailKind : byte
{
    Droplet,
    Champagne,
    Ember,
    Fireworks,
    Coins,
    Cash,
    Comet,
    Pixel,
    Confetti,
    Bubbles,
    Petals,
    Frost,
    Crown,
}
