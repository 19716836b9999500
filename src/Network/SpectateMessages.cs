using ProtoBuf;

namespace lanlara.src.Network;

/// <summary>
/// Server push to observers of one live game: the players' positions, health, teams and state,
/// as parallel arrays indexed together.
/// </summary>
[ProtoContract]
public class SpectatorTelemetryMsg
{
    /// <summary>
    /// Match being observed.
    /// </summary>
    [ProtoMember(1)] public long EventId;
    /// <summary>
    /// All arrays share one length; index i describes the same player in every array.
    /// </summary>
    [ProtoMember(2)] public string[] Uids;
    [ProtoMember(3)] public string[] Names;
    [ProtoMember(4)] public int[] TeamIds;
    [ProtoMember(5)] public double[] X;
    [ProtoMember(6)] public double[] Y;
    [ProtoMember(7)] public double[] Z;
    [ProtoMember(8)] public float[] Health;
    [ProtoMember(9)] public float[] MaxHealth;
    [ProtoMember(10)] public bool[] Alive;
    [ProtoMember(11)] public bool[] IsBot;
}

/// <summary>
/// Client asks the server to start or stop spectating one live match.
/// </summary>
[ProtoContract]
public class SpectateRequestMsg
{
    [ProtoMember(1)] public long EventId;
    /// <summary> True to subscribe, false to unsubscribe. </summary>
    [ProtoMember(2)] public bool Start;
}

/// <summary>
/// Change the followed player. <see cref="Step"/> moves to the next or previous one.
/// </summary>
[ProtoContract]
public class SpectateFollowMsg
{
    [ProtoMember(1)] public long EventId;
    /// <summary>
    /// Sign gives the direction: positive moves to the next player, negative to the previous.
    /// </summary>
    [ProtoMember(2)] public int Step;
}

/// <summary>
/// Client sends its current camera rotation while spectating.
/// </summary>
[ProtoContract]
public class SpectateCameraMsg
{
    /// <summary>
    /// Camera rotation of the spectating client.
    /// </summary>
    [ProtoMember(1)] public float Yaw;
    [ProtoMember(2)] public float Pitch;
}

/// <summary>
/// Server to client spectating status.
/// </summary>
[ProtoContract]
public class SpectateStateMsg
{
    /// <summary>
    /// False when the request was rejected or spectating stopped.
    /// </summary>
    [ProtoMember(1)] public bool Observing;
    [ProtoMember(2)] public long EventId;
    /// <summary>
    /// Server message: confirms what is being observed, otherwise explains why the request was rejected.
    /// </summary>
    [ProtoMember(3)] public string Message;
    /// <summary>
    /// Flag sent with the spectating status.
    /// </summary>
    [ProtoMember(4)] public bool Privileged;
}
