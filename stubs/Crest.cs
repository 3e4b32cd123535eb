// Stand-in for the Crest ocean (WaveHarmonic.Crest, WaveHarmonic.Crest.Internal): the water renderer and the
// animated-waves input the tsunami adds, with the private fields the plugin sets by reflection; plain data.
using UnityEngine;

#pragma warning disable CS0169 // private fields the plugin sets by reflection

namespace WaveHarmonic.Crest.Internal
{
    public class ManagerBehaviour<T> : MonoBehaviour where T : ManagerBehaviour<T>
    {
        public static T Instance;   // set by the host
    }
}

namespace WaveHarmonic.Crest
{
    public enum LodInputMode { Unset, Renderer }
    public enum LodInputBlend { Off, Additive }
    public enum DisplacementPass { LodDependent, LodIndependent }
    public enum LodQuerySource { None, GPU, CPU }

    public class WaterRenderer : Internal.ManagerBehaviour<WaterRenderer>
    {
        public AnimatedWavesLod AnimatedWavesLod = new AnimatedWavesLod();
        public float ViewerHeightAboveWater;
    }

    public class AnimatedWavesLod
    {
        public bool Enabled = true;
        public LodQuerySource QuerySource = LodQuerySource.GPU;
        public int CollisionLayers;
    }

    public abstract class LodInput : MonoBehaviour
    {
        private LodInputMode _Mode;
        private LodInputData _Data;
        public float Weight { get; set; } = 1f;
        public LodInputBlend Blend { get; set; }
    }

    public class AnimatedWavesLodInput : LodInput
    {
        public DisplacementPass DisplacementPass { get; set; }
        public bool FilterByWavelength { get; set; } = true;
        public bool FollowHorizontalWaveMotion { get; set; }
        public float MaximumDisplacementVertical { get; set; }
        public float MaximumDisplacementHorizontal { get; set; }
    }

    public abstract class LodInputData
    {
        private LodInput _Input;
    }

    public class AnimatedWavesRendererLodInputData : LodInputData
    {
        public Renderer Renderer;
        public bool DisableRenderer;
    }
}
