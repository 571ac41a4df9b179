// Stand-in for Cinemachine's CinemachineBlendDefinition (the brain of this stand-in always cuts).
namespace Unity.Cinemachine
{
    public struct CinemachineBlendDefinition
    {
        public enum Styles
        {
            Cut,
        }

        public Styles Style;
        public float Time;

        public CinemachineBlendDefinition(Styles style, float time)
        {
            Style = style;
            Time = time;
        }
    }
}
