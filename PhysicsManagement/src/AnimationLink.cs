/*
 * A transformation-chain link that holds a start matrix, an end matrix, a start time and a
 * duration; it answers each request by passing it to the next link and returning that link's
 * matrix as it is.
 */
using Microsoft.Xna.Framework;

namespace PhysicsManagement
{
    public class AnimationLink : TransformationLink
    {
        private Matrix m_trOld;
        private Matrix m_trNew;

        private double m_startTime;
        private double m_TimeSpan;

        public AnimationLink(ITransformationLink p_nextLink, Matrix p_trOld,
                    Matrix p_trNew, double p_StartTime, double p_TimeSpan)
            : base(p_nextLink)
        {
            this.m_trOld = p_trOld;
            this.m_trNew = p_trNew;
            this.m_startTime = p_StartTime;
            this.m_TimeSpan = p_TimeSpan;
        }

        public override Matrix getTr(TransformationRequestType p_request)
        {
            return m_nextLink.getTr(p_request);

        }
    }
}
