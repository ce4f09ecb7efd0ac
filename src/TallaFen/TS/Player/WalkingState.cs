namespace TallaFen.TS.Player
{
    public enum WalkingState
    {
        Idle,
        Walking,
        Running
    }
}
