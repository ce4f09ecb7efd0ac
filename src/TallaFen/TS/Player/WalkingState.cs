namespace TallaFen.TS.Player
{
    /// <summary>
    /// How the player moves on the ground: standing, walking (slow walk or crouch) or running.
    /// </summary>
    public enum WalkingState
    {
        Idle,
        Walking,
        Running
    }
}
