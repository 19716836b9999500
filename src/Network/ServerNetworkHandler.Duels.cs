namespace lanlara.src.Network
{
    // Duels: a challenge and the target's answer go to the DuelManager.
    public partial class ServerNetworkHandler
    {
        partial void RegisterDuelHandlers()
        {
            On<DuelChallengeMsg>((player, msg) => manager.Duels.Challenge(player, msg));
            On<DuelResponseMsg>((player, msg) => manager.Duels.Respond(player, msg));
        }
    }
}
