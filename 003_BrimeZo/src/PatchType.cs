namespace BrimeZo
{
    public enum PatchType { Spindle, NonSpindle }
}
