// Stand-in for NWH's wheel controller (NWH.WheelController3D): the per-wheel friction grip the plugin scales.
namespace NWH.WheelController3D
{
    public class WheelController : UnityEngine.MonoBehaviour
    {
        public float LongitudinalFrictionGrip { get; set; } = 1f;
        public float LateralFrictionGrip { get; set; } = 1f;
    }
}
