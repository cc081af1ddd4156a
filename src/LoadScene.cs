/// <summary>
/// Scene choices by index, with -1 marking an invalid scene.
/// </summary>
public enum LoadScene
{
    Invaild = -1,
    MainMenu = 0,
    WobblyIsland = 1,
}
