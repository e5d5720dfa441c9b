// Stand-in for the game's saved game (Game, GamePersistence) and settings (GameSettings).
public class Game { }

public static class GamePersistence
{
    public static Game LoadGame(string filename, string saveFolder, bool nullIfIncompatible, bool suppressIncompatibleMessage)
    {
        return new Game();
    }
}

public static class GameSettings
{
    public static string LANGUAGE = "en-us";
}
