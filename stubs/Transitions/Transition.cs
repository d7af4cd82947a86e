// Replacement of the Transitions library (dot-net-transitions) for this build, with only the members the code
// calls: moves numeric properties of controls from their values to the given ones over the duration, on a
// WinForms timer (on the UI thread that calls run, as all callers do), then raises TransitionCompletedEvent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace Transitions
{
    public interface ITransitionType
    {
        // How far (0 to 1) the transition is at iTime ms after its start, and whether it is over.
        void onTimer(int iTime, out double dPercentage, out bool bCompleted);
    }

    public class TransitionType_Linear : ITransitionType
    {
        private readonly double m_dTransitionTime;

        public TransitionType_Linear(int iTransitionTime)
        {
            m_dTransitionTime = iTransitionTime;
        }

        public void onTimer(int iTime, out double dPercentage, out bool bCompleted)
        {
            dPercentage = Math.Min(iTime / m_dTransitionTime, 1.0);
            bCompleted = dPercentage >= 1.0;
        }
    }

    // Speeds up over the first half of the time and slows down over the second.
    public class TransitionType_EaseInEaseOut : ITransitionType
    {
        private readonly double m_dTransitionTime;

        public TransitionType_EaseInEaseOut(int iTransitionTime)
        {
            m_dTransitionTime = iTransitionTime;
        }

        public void onTimer(int iTime, out double dPercentage, out bool bCompleted)
        {
            double t = Math.Min(iTime / m_dTransitionTime, 1.0);
            dPercentage = t < 0.5 ? 2 * t * t : 1 - 2 * (1 - t) * (1 - t);
            bCompleted = t >= 1.0;
        }
    }

    public class Transition
    {
        public class Args : EventArgs
        {
        }

        private class TransitionedProperty
        {
            public object Target;
            public PropertyInfo Property;
            public double StartValue;
            public double EndValue;
        }

        public event EventHandler<Args> TransitionCompletedEvent;

        private readonly ITransitionType m_TransitionMethod;
        private readonly List<TransitionedProperty> m_Properties = new List<TransitionedProperty>();
        private readonly Stopwatch m_Stopwatch = new Stopwatch();
        private Timer m_Timer;

        public Transition(ITransitionType transitionMethod)
        {
            m_TransitionMethod = transitionMethod;
        }

        public void add(object target, string strPropertyName, object destinationValue)
        {
            m_Properties.Add(new TransitionedProperty
            {
                Target = target,
                Property = target.GetType().GetProperty(strPropertyName),
                EndValue = Convert.ToDouble(destinationValue)
            });
        }

        public void run()
        {
            foreach (TransitionedProperty p in m_Properties)
            {
                p.StartValue = Convert.ToDouble(p.Property.GetValue(p.Target, null));
            }
            m_Stopwatch.Start();
            m_Timer = new Timer();
            m_Timer.Interval = 15;
            m_Timer.Tick += onTimer;
            m_Timer.Start();
        }

        private void onTimer(object sender, EventArgs e)
        {
            double dPercentage;
            bool bCompleted;
            m_TransitionMethod.onTimer((int)m_Stopwatch.ElapsedMilliseconds, out dPercentage, out bCompleted);
            foreach (TransitionedProperty p in m_Properties)
            {
                double value = p.StartValue + (p.EndValue - p.StartValue) * dPercentage;
                p.Property.SetValue(p.Target, Convert.ChangeType(value, p.Property.PropertyType), null);
            }
            if (bCompleted)
            {
                m_Timer.Dispose();
                TransitionCompletedEvent?.Invoke(this, new Args());
            }
        }
    }
}
