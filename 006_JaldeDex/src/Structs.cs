/*
 * Plain data holders and enums used by the analysis code, with no behavior of their own. They
 * cover short-time Fourier transform results with time and frequency axes, inverse-transform
 * output, K-complex positions and measurements, and plateau values. Enum members carry Description
 * attributes whose display text can be read through System.ComponentModel.
 */
using System;
using System.Collections.Generic;

namespace JaldeDex
{
    public struct FilterWeights
    {
        public double[] b;
        public double[] a;
    }

    public struct ISTFT_Result
    {
        public double[] x;
        public double[] t;
    }
    public struct STFT_Result
    {
        /// <summary>
        /// Complex transform values, read against the t and f axes stored beside them.
        /// </summary>
        public System.Numerics.Complex[,] stft;
        public double[] t;
        public double[] f;
    }

    public struct KComplexWidth
    {
        public int leftpeaksize;
        public int rightpeaksize;
        public int real_k_width;
    }

    public struct KPlateau
    {
        public double topplateau;
        public double midplateau;
    }

    /// <summary>
    /// Because this is a struct, copying it copies the index and value fields but shares the
    /// debugtext list and the datal and datar arrays with the original. All three stay null until
    /// assigned.
    /// </summary>
    public struct KComplexClass
    {
        public int lsp;
        public int lcp;
        public int lep;

        public int lcp_lplat;
        public int lcp_rplat;

        public int rsp;
        public int rcp;
        public int rcp_lplat;
        public int rcp_rplat;
        public int rep;

        public int bsp;
        public int bcp;
        public int bcp_lplat;
        public int bcp_rplat;
        public int bep;

        public List<string> debugtext;

        /// <summary>
        /// Defaults to false in a fresh or default instance.
        /// </summary>
        public bool reject;

        public double lmin;
        public int lminloc;

        public double lmax;
        public int lmaxloc;

        public double rmax;
        public int rmaxloc;
        public double rmin;
        public int rminloc;

        public int pos;

        public double[] datal;
        public double[] datar;


        public double bmin;
        public int bminloc;

        public double bmax;
        public int bmaxloc;

    }

    /// <summary>
    /// Numbering starts at 1, so default(Phenotype), which is 0, matches no named member.
    /// </summary>
    [Serializable]
    public enum Phenotype
    {
        [System.ComponentModel.Description("Unknown")]
        PHENOTYPE_UNKNOWN=1,
        [System.ComponentModel.Description("No Alpha")]
        PHENOTYPE_NOALPHA,
        [System.ComponentModel.Description("Simple alpha")]
        PHENOTYPE_SIMPLE,
        [System.ComponentModel.Description("Double alpha")]
        PHENOTYPE_DOUBLEALPHA,
        [System.ComponentModel.Description("Tight alpha")]
        PHENOTYPE_TIGHT,

    }


    /// <summary>
    /// Members number from 0, so a default ScoringError equals HYPNOGRAM_IS_NULL.
    /// </summary>
    [Serializable]
    public enum ScoringError
    { 
        [System.ComponentModel.Description("Hypnogram is null")]
        HYPNOGRAM_IS_NULL,
        [System.ComponentModel.Description("Cannot obtain Blob processing result")]
        BLOBPROCESSINGRESULT_IS_NULL,
        [System.ComponentModel.Description("Onset not found")]
        ONSET_NOT_FOUND,
        [System.ComponentModel.Description("Unknown Phenotype")]
        UNKNOWN_PHENOTYPE,
        [System.ComponentModel.Description("Insufficient data")]
        INSUFFICIENT_DATA

    }

    public enum SketchSource
    { 
        Left,
        Right,
        Straight,
        Merge
    }

}
