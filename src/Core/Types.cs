/*
 * Two data holders. OffDesignResult gathers one off-design engine solution: its status lists,
 * temperatures, flows, thrust split, and nozzle and spool details. AsView flattens a subset of it
 * into string-keyed numbers. DesignConstants holds design-point values; NozzleSchedule reads its
 * A8 and T7D.
 */
using System.Collections.Generic;

namespace GaldeRo.Core
{
    public class OffDesignResult
    {
        /// <summary>
        /// A fresh result reads as valid, with empty message lists.
        /// </summary>
        public bool Ok = true;
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();

        public double Alt, Mach, Throttle;
        public double N2Pct, N1Pct, N3Pct;
        public double MdotAir, MdotCore, Bpr, Opr, Fpr, Ttr;
        public double T1, T2, T3, T4, T5, T7, Far, FarAb;
        public double P3, P5;
        public double Thrust, ThrustCore, ThrustBypass, RamDrag, NetThrust, FuelFlow, Sfc;
        public double VJetCore, VJetBypass;
        public double WComp, WFan;
        public bool Converged;
        public int Iterations;
        public bool ChokedTurbine, ChokedNozzle;
        public bool NozzleSeparated, NozzleBackPressure;
        public double NozzleExitArea, NozzleMachE, NozzleAeMismatch;
        public double A8Used;
        public double A8FracUsed;
        public double A8Need;
        public double A8OpenRatio;
        public bool SelfSustaining, Windmill;
        public bool TurbineNozzleLimited;
        public bool FanSpeedLimited;
        public bool Governed;
        public bool NozzleCapped;
        public double T4Command;

        /// <summary>
        /// The keyed dictionaries start empty rather than null.
        /// </summary>
        public Dictionary<int, double> SpeedPct = new Dictionary<int, double>();
        public Dictionary<int, double> TipSpeed = new Dictionary<int, double>();
        public Dictionary<int, double> SpoolShortfall = new Dictionary<int, double>();
        public Dictionary<string, double> Spool = new Dictionary<string, double>();
        public Dictionary<int, double> Rpm = new Dictionary<int, double>();

        public double NCorrected;
        public double NCorrectedLimit;
        public double WcFrac;
        public double WHpt, WIpt, WLpt;
        public double CapHpt, CapIpt, CapLpt;
        public int LimitSpool;
        /// <summary>
        /// This defaults to 1.0, unlike the other numeric fields, which start at 0.
        /// </summary>
        public double NozzleAreaRatio = 1.0;
        public double IntakeTpr, IntakeCapacity;
        public bool IntakeLimited;
        public bool IntakeFromPart;

        /// <summary>
        /// Each call builds a new dictionary, so editing it does not touch the result. Some fields,
        /// including N3Pct, the jet velocities and the keyed dictionaries, are left out.
        /// </summary>
        public Dictionary<string, double> AsView()
        {
            // "egt" repeats T5 under a second key, and "thrust" carries NetThrust while
            // "thrust_gross" carries Thrust. Flags become 1.0 or 0.0, and LimitSpool is widened
            // from int.
            return new Dictionary<string, double>
            {
                ["mdot_air"] = MdotAir,
                ["mdot_core"] = MdotCore,
                ["bpr"] = Bpr,
                ["opr"] = Opr,
                ["fpr"] = Fpr,
                ["ttr"] = Ttr,
                ["T1"] = T1,
                ["T2"] = T2,
                ["T3"] = T3,
                ["T4"] = T4,
                ["T5"] = T5,
                ["T7"] = T7,
                ["egt"] = T5,
                ["P3"] = P3,
                ["P5"] = P5,
                ["far"] = Far,
                ["far_ab"] = FarAb,
                ["thrust"] = NetThrust,
                ["thrust_gross"] = Thrust,
                ["thrust_core"] = ThrustCore,
                ["thrust_bypass"] = ThrustBypass,
                ["fuel_flow"] = FuelFlow,
                ["sfc"] = Sfc,
                ["W_comp"] = WComp,
                ["W_fan"] = WFan,
                ["n1_pct"] = N1Pct,
                ["n2_pct"] = N2Pct,
                ["n_corrected"] = NCorrected,
                ["w_hpt"] = WHpt,
                ["w_ipt"] = WIpt,
                ["w_lpt"] = WLpt,
                ["cap_hpt"] = CapHpt,
                ["cap_ipt"] = CapIpt,
                ["cap_lpt"] = CapLpt,
                ["spool_limit"] = LimitSpool,
                ["self_sustaining"] = SelfSustaining ? 1.0 : 0.0,
                ["windmill"] = Windmill ? 1.0 : 0.0,
                ["governed"] = Governed ? 1.0 : 0.0,
                ["throttle"] = Throttle,
                ["alt"] = Alt,
                ["mach"] = Mach,
                ["intake_tpr"] = IntakeTpr,
                ["intake_capacity"] = IntakeCapacity,
                ["intake_limited"] = IntakeLimited ? 1.0 : 0.0,
            };
        }
    }

    public class DesignConstants
    {
        /// <summary>
        /// Like OffDesignResult, this starts valid with empty message lists.
        /// </summary>
        public bool Ok = true;
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();

        public double FanWorkConstant;
        public double WTurbDesign;
        public double AccessoryFrac;
        public double ATurb;
        /// <summary>
        /// This is the base throat area that NozzleSchedule multiplies by the dry factor and the
        /// afterburner gain.
        /// </summary>
        public double A8;
        public double Bpr;
        public double IdleFuelFlow;
        public double IdleThrustFrac;
        /// <summary>
        /// This is a const, so it is shared by every instance and cannot be set per design.
        /// </summary>
        public const double IdleLeanMargin = 1.6;
        public bool IdleClamped;
        public double EtaCoreDesign;
        public double EtaFanDesign;
        public double MdotDAir;
        public double MdotDCore;
        public double ShareIpt;
        public double ShareLpt;
        /// <summary>
        /// Unset instances use the defaults shown from here down rather than 0.
        /// </summary>
        public double Cpr = 1.0;
        public double Ttr = 0.85;
        /// <summary>
        /// This is the reference exit temperature in ThroatAreaNeed. A value of zero or below makes
        /// that method skip temperature scaling.
        /// </summary>
        public double T7D = 1085.0;
        public double NozzleAreaRatio = 1.0;
        public double FprD = 1.0;
        public double T4Max = 1500.0;
        public double T4Idle = 1100.0;
        public double IdleFar = 0.02;
        public double LeanFar = 0.005;
        public double RichFar = 0.04;
        public bool IdleSustainable = true;
        public double BurnerSigma = 0.955;
        public double DuctEtaIn = 1.0;
        public double DuctEtaCore = 1.0;
        public double DuctEtaExhaust = 1.0;
        public double BurnerEta = 0.985;
        /// <summary>
        /// This starts empty, not null.
        /// </summary>
        public Dictionary<int, double> RpmDesign = new Dictionary<int, double>();
        public double NcDesign = 1.0;
        public double ShareHpt = 1.0;
    }
}
