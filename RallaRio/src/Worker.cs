/*
 * Base for work that runs Task on a packet and raises step and completion events.
 */
using System.Threading.Tasks;

namespace RallaRio
{
    public abstract class Worker<T, U>
    {
        public virtual event WorkCompletedEventHandler<U> OnWorkCompleted;

        public virtual event StepCompletedEventHandler OnStepCompleted;

        public abstract void Task(object packet);
    }
}
