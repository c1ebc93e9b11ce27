// the player-loop steps InstallLoop adds, told apart by these types
namespace ValheimFrameGen
{
    internal struct FrameStart { }
    internal struct SimEnd { }
    internal struct SubmitStart { }
    internal struct SubmitEnd { }
}
