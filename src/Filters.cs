using System;

namespace DalsaLio.Filters
{
    /// <summary>
    /// A caller's filter: decides which frames the profiler writes.
    /// </summary>
    public abstract class ProfilerFilter
    {
        public abstract bool IsValid(QueryInformation query);
    }

    /// <summary>
    /// A filter that uses plan data and is asked before and after the plan.
    /// </summary>
    public interface IExecutionPlanPreAndPostFilter
    {
        bool IsValidBeforePlan(QueryInformation query);
        bool IsValidAfterPlan(QueryInformation query);
    }

    /// <summary>
    /// Marks a filter that needs execution plan data.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class UsesExecutionPlanDataAttribute : Attribute
    {
    }

    /// <summary>
    /// Thrown when a filter needs plan data and the profiler's ExecutionPlanMode is None.
    /// </summary>
    public class FilterRequiresExecutionPlanException : Exception
    {
        public FilterRequiresExecutionPlanException()
            : base("The filter uses execution plan data: the profiler needs an ExecutionPlanMode other than None.")
        {
        }
    }
}
