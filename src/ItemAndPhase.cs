/*
 * Byte-backed item kinds and phases; None and Idle are the zero defaults.
 */
namespace HubRaceway
{
    internal enum Item : byte { None, Turbo, TripleTurbo, Oil, Zap, Shock, Shield }
    internal enum Phase : byte { Idle, SignUp, Countdown, Racing, Results }
}
