// Stand-in for the game's own game manager (Assembly-CSharp): only the members the plugin reaches
// by reflection to freeze the player while its menu is open.
using UnityEngine;

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public bool lockPlayerInput;
    public static bool showCursor { get; set; }

    void Awake() { gMan = this; }
}
