namespace DirectorMode;

/// <summary>What the host tells a client: their own balance and what monsters are on offer.</summary>
internal class DirectorStatus
{
    public float Points;
    public float MaxPoints;
    public int Recent;
    public int MaxRecent;
    public float Wait;
    public string Message = "";
    /// <summary>Encoded monster list, see MonsterList.</summary>
    public string Monsters = "";

    public DirectorStatus() { }

    public DirectorStatus(object[] data)
    {
        Points = (float)data[0];
        MaxPoints = (float)data[1];
        Recent = (int)data[2];
        MaxRecent = (int)data[3];
        Wait = (float)data[4];
        Message = (string)data[5];
        Monsters = (string)data[6];
        // A seven-item status carries no rate, so this client's own config value is shown instead.
        PointsPerMinute = data.Length > 7 ? (float)data[7] : DirectorPlugin.PointsPerMinute.Value;
    }

    public float PointsPerMinute;

    /// <summary>
    /// The order must match the indices read by the object[] constructor.
    /// </summary>
    public object[] ToEventData()
    {
        return new object[] { Points, MaxPoints, Recent, MaxRecent, Wait, Message, Monsters, PointsPerMinute };
    }
}
