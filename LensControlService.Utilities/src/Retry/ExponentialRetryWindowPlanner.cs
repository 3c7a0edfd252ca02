using System;
using System.Collections.Generic;

namespace LensControlService.Utilities.Retry
{
    /// <summary>
    /// Plans an exponential backoff retry schedule bounded by delay cap and a total budget window.
    /// Each successive delay grows as: delay_n = min(cap, baseDelaySeconds * exponent^(n-1)).
    /// Returns all attempts whose cumulative delay does not exceed the provided window.
    /// </summary>
    public sealed class ExponentialRetryWindowPlanner
    {
        private readonly double baseDelaySeconds;
        private readonly double exponent;
        private readonly double capSeconds;
        private readonly TimeSpan? window;

        /// <summary>
        /// Create a new planner for exponential backoff retries limited by a time window.
        /// </summary>
        /// <param name="baseDelaySeconds">Initial delay (seconds) for the first retry. Must be greater than 0.</param>
        /// <param name="exponent">Growth base for each successive delay. Must be greater than 0.
        /// A value of 2 doubles each time (2, 4, 8, ...).
        /// </param>
        /// <param name="capSeconds">Upper bound for any single delay (seconds). Must be greater than 0.</param>
        /// <param name="window">Total time budget for all retries combined. The planner includes as many retries
        /// as fit within this window and excludes any individual retry that would exceed it.
        /// If null, the window is unlimited.
        /// </param>
        public ExponentialRetryWindowPlanner(double baseDelaySeconds, double exponent, double capSeconds, TimeSpan? window)
        {
            if (baseDelaySeconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(baseDelaySeconds));
            }
            if (exponent <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(exponent));
            }
            if (capSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capSeconds));
            }

            this.baseDelaySeconds = baseDelaySeconds;
            this.exponent = exponent;
            this.capSeconds = capSeconds;
            // A zero or negative window counts as no window, so the plan becomes unbounded.
            this.window = window.HasValue && window.Value.TotalSeconds > 0 ? window : null;
        }

        /// <summary>
        /// Return the sequence of attempts with their delays and cumulative delay times.
        /// Attempt numbering starts at 1. The first scheduled retry is attempt 1.
        /// </summary>
        public IEnumerable<AttemptPlan> GetPlan()
        {
            double cumulative = 0.0;
            int attempt = 0;
            // Example: base 1, exponent 2, cap 5, window 12s gives delays 1, 2, 4, 5. The
            // cumulative totals are 1, 3, 7 and 12; the next 5 would reach 17, so the plan stops.
            double uncappedDelay = baseDelaySeconds;

            // Without a window this never ends, so callers must limit how many items they take.
            while (true)
            {
                attempt++;
                // The delay for this attempt is the uncapped exponential delay clipped by the cap
                double delay = uncappedDelay > capSeconds ? capSeconds : uncappedDelay;

                // Enforce overall window. If the next attempt would cross the window, stop.
                if (window.HasValue && (cumulative + delay) > window.Value.TotalSeconds)
                {
                    yield break;
                }

                cumulative += delay;
                yield return new AttemptPlan(attempt, TimeSpan.FromSeconds(delay), cumulative);

                // Advance to the next uncapped delay while avoiding overflow
                if (uncappedDelay >= capSeconds)
                {
                    uncappedDelay = capSeconds;
                }
                else if (uncappedDelay <= (double.MaxValue / exponent))
                {
                    uncappedDelay = uncappedDelay * exponent;
                }
                else
                {
                    // Overflow risk; settle at cap to continue deterministically
                    uncappedDelay = capSeconds;
                }
            }
        }

        /// <summary>
        /// Compute how many retries fit within the configured window.
        /// Return the count of non-initial attempts whose cumulative delay is less than or equal to the window.
        /// </summary>
        public int ComputeRetryCountWithinWindow()
        {
            // Loops forever when the window is null, because GetPlan never ends.
            int count = 0;
            foreach (var _ in GetPlan())
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Represents a planned retry attempt.
        /// </summary>
        /// <param name="AttemptNumber">
        /// Retry ordinal starting at 1. Attempt 1 represents the first retry after the initial try.
        /// </param>
        /// <param name="DelayBeforeAttempt">
        /// Delay to wait before executing this retry.
        /// </param>
        /// <param name="CumulativeDelaySeconds">
        /// Sum of delays (seconds) up to and including this retry.
        /// Useful to check how long the retry process would take if all previous delays were honored.
        /// </param>
        public sealed record AttemptPlan(int AttemptNumber, TimeSpan DelayBeforeAttempt, double CumulativeDelaySeconds);
    }
}
