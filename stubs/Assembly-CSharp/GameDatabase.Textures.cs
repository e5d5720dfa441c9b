// Stand-in for the game's GameDatabase textures: the stand-in has no art, so every texture is missing (null).
using UnityEngine;

public partial class GameDatabase
{
    public Texture2D GetTexture(string url, bool asNormalMap) { return null; }
}
