using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

// The game's state as the host sets it up: a generated level with enemies, a room of two players
// (local actor 1, remote actor 2), a main camera, and both avatars; the local one, which it returns,
// has a few expressions, one named so that the name detection finds it.
public static class TwoPlayerLevel
{
    public static PlayerAvatar SetUp()
    {
        LevelGenerator.Instance = new LevelGenerator { Generated = true };
        RunManager.instance = new RunManager { levelCurrent = new Level { HasEnemies = true } };
        GameDirector.instance = new GameDirector();
        MenuManager.instance = new MenuManager();
        PhotonNetwork.InRoom = true;
        PhotonNetwork.CurrentRoom = new Room { PlayerCount = 2 };
        PhotonNetwork.LocalPlayer = new Player { ActorNumber = 1 };
        Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
        PlayerAvatar local = Avatar("Local", PhotonNetwork.LocalPlayer, true, "Neutral", "Angry", "Eyes Closed", "Happy");
        local.isLocal = true;
        PlayerAvatar.instance = local;
        Avatar("Remote", new Player { ActorNumber = 2 }, false).transform.position = new Vector3(3, 0, 4);
        return local;
    }

    private static PlayerAvatar Avatar(string name, Player owner, bool mine, params string[] expressions)
    {
        var go = new GameObject(name);
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerExpression = new PlayerExpression();
        avatar.playerExpression.expressions.AddRange(expressions.Select(n => new PlayerExpression.Expression { expressionName = n }));
        avatar.photonView = go.AddComponent<PhotonView>();
        avatar.photonView.IsMine = mine;
        avatar.photonView.Owner = owner;
        return avatar;
    }
}
