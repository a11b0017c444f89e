/*
 * How values between keys are filled; GetValue handles Constant and Step alike.
 */
namespace Toolbox.Library.Animations
{
    public enum InterpolationType
    {
        Linear,
        Constant,
        Hermite,
        Step,
    }
}
