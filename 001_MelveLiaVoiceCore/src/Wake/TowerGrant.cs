using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.OAuth;

namespace MelveLia.Voice.Core.Wake;

/// <summary>
/// "Hey Tower" is a feature of the MelveLia plan: it is held only while the signed-in account's
/// features include <see cref="MelveLiaFeatures.HeyTower"/>. Signed out, or on a plan without it,
/// nothing listens for Tower and its settings card stays hidden.
/// </summary>
public static class TowerGrant
{
    /// <summary>Read from the feature list the signed-in account last stored; false when signed out.</summary>
    public static bool Held() =>
        OAuthSessionStore.Load(VoicePaths.MelveLiaSessionFile)?.Features?.Contains(MelveLiaFeatures.HeyTower) ?? false;

    /// <summary>
    /// The settings card shows only with the grant, and then when Tower is installed or the
    /// phrase is already on (so it can be turned off after Tower was removed).
    /// </summary>
    public static bool ShowsCard(bool held, bool wakeTowerOn, bool towerInstalled) =>
        held && (towerInstalled || wakeTowerOn);

    public static bool CardShown() =>
        ShowsCard(Held(), VoiceConfig.Load().WakeTower, TowerPipe.TowerInstalled());
}
