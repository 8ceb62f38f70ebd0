using System;
using eMMC;

namespace eMMC510.Torsafen
{
    /// <summary>The parameters of a Torsafen provisioning job.</summary>
    [Serializable]
    public class EmmcAlgo510TransParameter : EmmcParameters
    {
    }
}
