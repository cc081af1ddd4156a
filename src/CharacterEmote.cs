/// <summary>
/// The emotes of the emote wheel. Byte-backed, because the emote travels as one byte in RPCs.
/// </summary>
public enum CharacterEmote : byte
{
    Emote_1,
    Emote_2,
    Emote_3,
    Emote_4,
    Emote_5,
    Emote_6,
}
