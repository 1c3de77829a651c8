/*
 * Declares the waves-mode contracts. IBossWaves is entered with the WavesMode and asked to begin a
 * boss wave by number; it reports living bosses, whether the intro is active, and summoned husks.
 * IWaveView is a read-only view of wave progress. WavePhase lists the mode's four phases.
 */
using HeadPoper.Targets.Husks;

namespace HeadPoper.Modes.Waves
{
    public interface IBossWaves
    {
        void OnEnter(WavesMode mode);
        void OnExit();
        bool BeginBossWave(int wave);
        bool BossesAlive { get; }
        int LivingBosses { get; }
        bool IntroActive { get; }
        bool IsSummon(Husk husk);
        int SummonsAlive { get; }
    }

    public interface IWaveView
    {
        WavePhase Phase { get; }
        int Wave { get; }
        int RemainingInWave { get; }
        int BossesRemaining { get; }
        bool IsBossWave { get; }
        int WavesCleared { get; }
        float IntermissionRemaining { get; }
        bool BannerVisible { get; }
        float BannerProgress { get; }
        bool NextWaveIsBoss { get; }
    }

    public enum WavePhase { Waiting, Intermission, Fighting, GameOver }
}
