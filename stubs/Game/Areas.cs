// Stand-in for the game's area manager: a city unlocks areas until the cap is reached.
// A plain replacement, not the real game.
using ColossalFramework;
using ICities;

public class GameAreaManager : Singleton<GameAreaManager>
{
    public int m_maxAreaCount = 9;
    public int m_areaCount = 1;

    public bool CanUnlock() { return m_areaCount < m_maxAreaCount; }

    public bool UnlockArea()
    {
        if (!CanUnlock()) return false;
        m_areaCount++;
        return true;
    }
}

// What the game hands to an add-on's areas extension.
public class AreasWrapper : IAreas
{
    public int maxAreaCount
    {
        get { return GameAreaManager.instance.m_maxAreaCount; }
        set { GameAreaManager.instance.m_maxAreaCount = value; }
    }
}
