/*
 * Gates a height with hysteresis: on at 0.06 when standing (0.12 otherwise), off again below 0.035
 * (0.08); crouching forces it off.
 */
namespace FirstPersonView;

// Hysteresis for the interaction ray's pitch cap.
internal sealed class CapGate
{
    public bool On { get; private set; }

    public bool Update(float height, bool standing, bool crouching)
    {
        if (crouching)
        {
            On = false;
            return false;
        }

        float on = standing ? 0.06f : 0.12f;
        float off = standing ? 0.035f : 0.08f;
        On = height >= (On ? off : on);
        return On;
    }

    public void Reset() => On = false;
}
