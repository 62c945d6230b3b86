/*
 * Serializable records that hold the parsed skins.json: outfits with their colour-variant folders,
 * special skins tied to an outfit and group, and per-renderer material kinds.
 */
using System;

namespace Viltrumite
{
    [Serializable] public class FOutfit   { public string name, display, @default; public string[] variants; }
    [Serializable] public class FSpecial  { public string id, outfit, group; }
    [Serializable] public class FMat      { public string name, kind; }
    [Serializable] public class FManifest { public string @char; public FOutfit[] outfits; public FSpecial[] specials; public FMat[] materials; }
}
