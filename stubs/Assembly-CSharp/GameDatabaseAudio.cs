// Stand-in for the game's GameDatabase audio lookup: a clip url is a path under GameData without its extension.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class GameDatabase
{
    readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

    public bool ExistsAudioClip(string url)
    {
        string file = Path.Combine(KSPUtil.ApplicationRootPath ?? "", "GameData", url);
        return File.Exists(file + ".wav") || File.Exists(file + ".ogg");
    }

    public AudioClip GetAudioClip(string url)
    {
        if (!ExistsAudioClip(url)) return null;
        AudioClip c;
        if (!_clips.TryGetValue(url, out c)) _clips[url] = c = AudioClip.Create(url, 0, 1, 44100, false);
        return c;
    }
}
