/*
 * Turns a RoundInfo read from the game into a Core Loading for the ballistics solver. Table holds
 * per-cartridge reference data in SI units: charge, bore, pressure and case volume. Its game mass
 * and game velocity columns let ToLoading rescale the game's projectile mass to a real bullet mass
 * and scale the charge by how the round's m·v² compares with the reference. Round types missing
 * from Table fall back to the round's own diameter and to fixed defaults for mass and velocity.
 */
using System.Collections.Generic;
using FistVR;

namespace Kickback
{
    // The game names its ammunition, not its internals: RoundInfo's numbers come from the prefab and chamber, while this table supplies bullet, charge, bore, pressure and case volume per cartridge.
    internal static class Calibers
    {
        /// <summary>
        /// Kilograms per grain; every grain input to Entry is multiplied by this.
        /// </summary>
        private const double Grain = 6.479891e-05;
        /// <summary>
        /// Pascals per psi, so table pressures can be written in psi.
        /// </summary>
        private const double Psi = 6894.757;

        private struct Entry
        {
            public double Bullet, Charge, Bore, MaxPressure, CaseVolume, GameMass, GameVelocity;

            /// <summary>
            /// Converts to SI units: grains to kg, mm to m, cc to m³ (×1e-6) and grams to kg.
            /// Pressure and velocity pass through unchanged.
            /// </summary>
            public Entry(double bulletGr, double chargeGr, double boreMm, double map, double caseCc, double gameGrams, double gameVelocity)
            {
                Bullet = bulletGr * Grain; Charge = chargeGr * Grain; Bore = boreMm * 0.001;
                MaxPressure = map; CaseVolume = caseCc * 1e-06; GameMass = gameGrams * 0.001; GameVelocity = gameVelocity;
            }
        }

        // Bullet and charge in grains, bore in mm, maximum average pressure in Pa, case volume in cc, then the game's own projectile mass in grams and muzzle velocity in m/s.
        private static readonly Dictionary<FireArmRoundType, Entry> Table = new Dictionary<FireArmRoundType, Entry>
        {
            { FireArmRoundType.a22_LR,           new Entry(40, 1.6, 5.7,     24000 * Psi, 0.12, 2.6, 345) },
            { FireArmRoundType.a25_ACP,          new Entry(50, 1.4, 6.4,     25000 * Psi, 0.14, 3.0, 248) },
            { FireArmRoundType.a32_ACP,          new Entry(71, 2.2, 7.9,     20500 * Psi, 0.30, 4.0, 310) },
            { FireArmRoundType.a380_ACP,         new Entry(95, 3.0, 9.0,     21500 * Psi, 0.45, 6.0, 381) },
            { FireArmRoundType.a9_18_Makarov,    new Entry(95, 3.4, 9.2,     22500 * Psi, 0.50, 6.0, 365) },
            { FireArmRoundType.a9_19_Parabellum, new Entry(124, 5.5, 9.02,   35000 * Psi, 0.86, 7.5, 350) },
            { FireArmRoundType.a357_SIG,         new Entry(125, 9.0, 9.02,   40000 * Psi, 1.00, 8.1, 450) },
            { FireArmRoundType.a40_SW,           new Entry(180, 5.5, 10.2,   35000 * Psi, 1.10, 12.0, 320) },
            { FireArmRoundType.a10mm_Auto,       new Entry(180, 8.5, 10.2,   37500 * Psi, 1.40, 12.0, 430) },
            { FireArmRoundType.a45_ACP,          new Entry(230, 5.0, 11.48,  21000 * Psi, 1.62, 21.0, 255) },
            { FireArmRoundType.a57_28,           new Entry(31, 6.5, 5.7,     50000 * Psi, 0.80, 2.0, 680) },
            { FireArmRoundType.a46_30,           new Entry(31, 5.5, 4.65,    58000 * Psi, 0.70, 2.0, 680) },
            { FireArmRoundType.a762_25_Tokarev,  new Entry(85, 7.0, 7.85,    34000 * Psi, 0.90, 5.8, 525) },
            { FireArmRoundType.a38_Special,      new Entry(158, 4.5, 9.07,   17000 * Psi, 1.95, 9.5, 310) },
            { FireArmRoundType.a357_Magnum,      new Entry(158, 14.0, 9.07,  35000 * Psi, 2.20, 8.5, 440) },
            { FireArmRoundType.a44_Magnum,       new Entry(240, 23.0, 10.9,  36000 * Psi, 2.53, 22.0, 430) },
            { FireArmRoundType.a45_LongColt,     new Entry(250, 8.5, 11.5,   14000 * Psi, 2.60, 21.0, 262) },
            { FireArmRoundType.a454_Casull,      new Entry(300, 28.0, 11.5,  65000 * Psi, 2.80, 26.0, 430) },
            { FireArmRoundType.a500_SW,          new Entry(350, 40.0, 12.7,  60000 * Psi, 4.30, 26.0, 511) },
            { FireArmRoundType.a50_AE,           new Entry(300, 30.0, 12.7,  36000 * Psi, 2.90, 20.0, 470) },
            { FireArmRoundType.a556_45_Nato,     new Entry(55, 26.0, 5.7,    55000 * Psi, 1.85, 3.56, 905) },
            { FireArmRoundType.a300_Blackout,    new Entry(125, 19.0, 7.82,  55000 * Psi, 1.30, 8.0, 675) },
            { FireArmRoundType.a545_39_Soviet,   new Entry(53, 22.0, 5.6,    51000 * Psi, 1.75, 3.43, 880) },
            { FireArmRoundType.a762_39_Soviet,   new Entry(123, 25.0, 7.92,  3.55e8, 2.31, 7.9, 730) },
            { FireArmRoundType.a762_51_Nato,     new Entry(147, 46.0, 7.82,  4.15e8, 3.63, 8.0, 940) },
            { FireArmRoundType.a308_Winchester,  new Entry(150, 46.0, 7.82,  62000 * Psi, 3.63, 11.0, 860) },
            { FireArmRoundType.a3006_Springfield,new Entry(150, 52.0, 7.82,  60000 * Psi, 4.40, 12.0, 850) },
            { FireArmRoundType.a762_54_Mosin,    new Entry(148, 50.0, 7.92,  52000 * Psi, 4.10, 11.7, 797) },
            { FireArmRoundType.a303_British,     new Entry(174, 38.0, 7.92,  52000 * Psi, 3.80, 12.0, 850) },
            { FireArmRoundType.a50_BMG,          new Entry(660, 240.0, 12.98, 55000 * Psi, 23.0, 45.0, 928) },
            { FireArmRoundType.a12g,             new Entry(560, 27.0, 18.5,  11500 * Psi, 2.00, 34.0, 410) },
            { FireArmRoundType.a20_70mm,         new Entry(440, 20.0, 15.6,  12000 * Psi, 1.60, 23.8, 410) }
        };

        // Load for a fired round: the projectile's own mass and muzzle velocity weigh the recoil, and the named cartridge supplies the rest.
        // Shotguns count all their pellets and add the wad to the projectile mass.
        private const double ShotgunWad = 0.0025;

        public static Kickback.Core.Loading ToLoading(RoundInfo r)
        {
            // A zero or negative pellet count counts as one projectile.
            int pellets = r.NumProjectiles > 0 ? r.NumProjectiles : 1;
            // The chamber and round velocity multipliers apply only when positive. For example,
            // 350 m/s with multipliers 1.1 and 0 gives 385 m/s.
            double vel = r.MuzzleVelocity * (r.ChamberVelMult > 0f ? r.ChamberVelMult : 1f) * (r.VelMult > 0f ? r.VelMult : 1f);
            double mass = r.ProjectileMass * pellets;
            // These six round types count as shotguns; of them, only a12g and a20_70mm have Table
            // entries.
            bool shotgun = r.Type == FireArmRoundType.a12g || r.Type == FireArmRoundType.a20_70mm || r.Type == FireArmRoundType.a23_75mm || r.Type == FireArmRoundType.a50_70mm || r.Type == FireArmRoundType.a9mm_Shotgun || r.Type == FireArmRoundType.a12_520_NEATO;
            if (shotgun) mass += ShotgunWad;
            var load = new Kickback.Core.Loading { Name = r.Type + "/" + r.Class, MuzzleVelocity = vel };
            Entry e;
            if (Table.TryGetValue(r.Type, out e))
            {
                // A game mass is rescaled by the table's real-to-game mass ratio, with the wad
                // counted on both sides for shotguns. For 9x19, Bullet is 124 gr ≈ 0.008035 kg and
                // GameMass is 0.0075 kg, so a 0.0075 kg game projectile becomes 0.008035 kg. A
                // zero mass takes the table bullet directly.
                if (mass <= 0) mass = e.Bullet;
                else mass *= (shotgun ? e.Bullet + ShotgunWad : e.Bullet) / (e.GameMass + (shotgun ? ShotgunWad : 0));
                // This uses the round's base muzzle velocity without the chamber and round
                // multipliers, or the table velocity when the base is not positive.
                double refVel = r.MuzzleVelocity > 0 ? r.MuzzleVelocity : e.GameVelocity;
                // Compares the round's m·v² with the reference bullet at the table's game
                // velocity. A 9x19 round at 350 m/s gives 1; at 385 m/s it gives 1.21, and the
                // charge becomes 5.5 gr × 1.21.
                double ratio = mass * refVel * refVel / ((shotgun ? e.Bullet + ShotgunWad : e.Bullet) * e.GameVelocity * e.GameVelocity);
                // The ratio is clamped so the charge stays between half and double the table
                // charge.
                load.ChargeMass = e.Charge * System.Math.Max(0.5, System.Math.Min(2.0, ratio));
                load.BoreDiameter = e.Bore;
                // Round classes whose name begins with PlusP get 10% more maximum pressure.
                load.MaxPressure = e.MaxPressure * (r.Class.ToString().StartsWith("PlusP") ? 1.1 : 1);
                load.CaseVolume = e.CaseVolume;
            }
            else load.BoreDiameter = (r.ProjectileDiameter > 0.002 && r.ProjectileDiameter < 0.03) ? r.ProjectileDiameter : 0.009;
            // Last-resort defaults: 8 g when the mass is still not positive, and 350 m/s below
            // when the velocity is not positive.
            load.BulletMass = mass > 0 ? mass : 0.008;
            if (load.MuzzleVelocity <= 0) load.MuzzleVelocity = 350;
            return load;
        }
    }
}
