/*
 * Holds quality and frame-rate values for battle and lobby, plus a nullable Separate flag.
 */
namespace GameloopFix;

public record GraphicsProfile(int BattleQuality, int LobbyQuality, int BattleFps, int LobbyFps, bool? Separate);
