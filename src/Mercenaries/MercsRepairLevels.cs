// Which icon a mech location shows.
public static class MercsRepairLevels
{
    const int Undamaged = 0;
    const int Damaged = 1;
    const int Critical = 2;
    const int Destroyed = 3;

    public static int Level(MercsMech mech, int location)
    {
        MekVariant.ArmorLocation armor = mech.Variant.Armor[location];
        ushort flags = mech.LocationFlags[location];
        int internals = System.Math.Max(armor.Internal, 0);
        int rear = 0;
        int front = 0;
        // The high nibble of the location's flags is the rear maximum and the low nibble is the
        // front maximum. A zero maximum leaves that side at 0.
        int rear_max = (flags & 0xf0) >> 4;
        int front_max = flags & 0x0f;
        if (rear_max != 0)
        {
            // This is 15 minus 3 × (armor + internals) / max, truncated toward zero and clamped to
            // 0..15. For example, max 4 with front 2 and internals 1 gives 15 - 2 = 13. That is
            // above 11, so the location is Critical.
            rear = (System.Math.Max(armor.Rear, 0) + internals) *
                   -196608 / (rear_max << 16) + 15;
        }
        rear = rear < 1 ? 0 : System.Math.Min(rear, 15);
        if (front_max != 0)
        {
            front = (System.Math.Max(armor.Front, 0) + internals) *
                    -196608 / (front_max << 16) + 15;
        }
        front = front < 1 ? 0 : System.Math.Min(front, 15);
        int max = System.Math.Max(rear, front);
        // All three values below 1 means Destroyed, and that check comes before the score tests.
        if (armor.Front < 1 && armor.Rear < 1 && armor.Internal < 1)
        { return Destroyed; }
        if (max > 11) { return Critical; }
        return max <= 0 ? Undamaged : Damaged;
    }
}
