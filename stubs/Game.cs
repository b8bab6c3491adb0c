// Stand-in for the game's own classes: the fields and statics the plug-in reads, public for the host to set.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal, isDisabled, deadSet;
    public PlayerExpression playerExpression;
    public PhotonView photonView;
}

public class PlayerExpression
{
    public class Expression
    {
        public string expressionName;
        public bool isExpressing;
    }

    public List<Expression> expressions = new List<Expression>();
    // The expression held this frame and its amount, for the host to read.
    public Expression overrideExpression;
    public float overrideAmount;

    public void OverrideExpressionSet(int index, float amount)
    {
        overrideExpression = expressions[index];
        overrideAmount = amount;
    }
}

public class LevelGenerator
{
    public static LevelGenerator Instance;
    public bool Generated;
}

public class Level
{
    public bool HasEnemies;
}

public class RunManager
{
    public static RunManager instance;
    public Level levelCurrent;
}

public class MenuManager
{
    public static MenuManager instance;
    public object currentMenuPage;
}

public class GameDirector
{
    public static GameDirector instance;
}

public static class SemiFunc
{
    // A run is in a level while the run manager has a current level.
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelCurrent != null;
}
