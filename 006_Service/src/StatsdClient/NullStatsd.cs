/*
 * Implements IStatsd with sends that do nothing. Four of its five methods are empty, and the
 * action-timing overload still runs the action but takes no measurement, so code that wraps work
 * in a timing call behaves the same with StatsD switched off.
 */
using System;
using StatsdClient.MetricTypes;

namespace StatsdClient
{
    public class NullStatsd : IStatsd
    {
        public void Send<TCommandType>(string name, int value) where TCommandType : Metric, IAllowsInteger, new() { }

        public void Send<TCommandType>(string name, double value) where TCommandType : Metric, IAllowsDouble, new() { }

        public void Send<TCommandType>(string name, string value) where TCommandType : Metric, IAllowsString, new() { }

        public void Send<TCommandType>(string name, int value, double sampleRate) where TCommandType : Metric, IAllowsInteger, IAllowsSampleRate, new() { }

        public void Send(Action actionToTime, string statName, double sampleRate = 1.0) { actionToTime(); }
    }
}
