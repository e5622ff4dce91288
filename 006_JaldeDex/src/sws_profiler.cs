/*
 * A serializable holder for two thresholds, the sws_profiles and nsws_profiles lists, and a
 * detection epoch size that defaults to 1. SWSProfiler has only an empty constructor.
 */
using JaldeDex;
using System;
using System.Collections.Generic;

namespace JaldeDex
{
    [Serializable]
    public class SWSProfile
    {
        public double threshold1;
        public double threshold2;
        public List<double[]> sws_profiles=new List<double[]>();
        public List<double[]> nsws_profiles = new List<double[]>();

        public int detectionEpochSize = 1;
    }


    class SWSProfiler
    {
        public SWSProfiler()
        {
        }
    }
}
