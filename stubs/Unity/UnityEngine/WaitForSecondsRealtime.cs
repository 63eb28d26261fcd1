// Stand-in for UnityEngine.WaitForSecondsRealtime (Unity engine): waits in unscaled time.
namespace UnityEngine
{
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double _until = -1;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        // The player loop's unscaled clock stands for real time, so a run of simulated frames behaves like a played one.
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0)
                {
                    _until = Time.unscaledTimeAsDouble + waitTime;
                }

                if (Time.unscaledTimeAsDouble < _until)
                {
                    return true;
                }

                _until = -1;
                return false;
            }
        }
    }
}
