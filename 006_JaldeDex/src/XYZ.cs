/*
 * Turns three-axis accelerometer samples into head angles and movement measures. Raw values are
 * divided by 4 to scale them to g. GetAngleXYZ turns one x/y/z reading into two angles in degrees.
 * GetBodyMovements applies it to the means of 256-sample windows to find position changes,
 * alongside a smoothed per-window signal height. CalcHeadPos flags single samples using only the
 * side angle.
 */
using System;
using System.Linq;

namespace JaldeDex
{
    public struct HeadOrientation
    {
        public double head_top_angle;
        public double head_side_angle;
    }

    public struct BodyMovement
    {
        public double[] BodyPositionChanges;
        public double[] MovementMap;
    }

    public class XYZ
    {

        public static double[] CalcHeadPos(double[] dx,double [] dy,double[] dz)
        {
          
            var ret = new double[dx.Length];

            for (int i = 0; i < dx.Length; i++)
            {
                // scale to g
                double Gx =(double) dx[i] / 4;
                double Gy =(double) dy[i] / 4;
                double Gz =(double) dz[i] / 4;

                // Atan2 with a nonnegative second argument gives -90..90 degrees, so after
                // subtracting 90 the result is -180..0. With only z at 4 it is -90 and the sample
                // is left at 0; with only x at -4 it is 0 and the sample is flagged 1000.
                double head_side_angle = Math.Atan2(-Gx, (Math.Sqrt(Gy * Gy + Gz * Gz))) * 180 / Math.PI - 90;

                // Samples that are not flagged keep the 0 the array starts with.
                if (head_side_angle > -35) ret[i] = 1000;

            }
            return ret;

        }

        #region head 

        public static HeadOrientation GetAngleXYZ(double x, double y, double z)
        {
            var o=new HeadOrientation();

            // get scale to g
            double Gx = x / 4;
            double Gy = y / 4;
            double Gz = z / 4;


            double head_top_angle = Math.Atan2(Gy, Gz);
            double head_side_angle = Math.Atan2(-Gx, (Math.Sqrt(Gy * Gy + Gz * Gz)));

            // Shifts the top angle from -180..180 to 0..360; a reading with only z gives 180.
            o.head_top_angle = head_top_angle * 180 / Math.PI + 180;
            o.head_side_angle = head_side_angle * 180 / Math.PI - 90;

            return o; 
        }
        #endregion

        /// <summary>
        /// get the body movements
        /// </summary>
        public static BodyMovement GetBodyMovements(double[] dx, double[] dy, double[] dz)
        {
            BodyMovement o = new BodyMovement();
            
            // The step equals the window length, so consecutive windows touch without overlapping.
            int segment = 256;
            int overlap = 256;
       
            int data_size = dx.Length;
            int nstep = Misc.GetNSteps(data_size, overlap, segment);
            var head_top_angle = new double[nstep];
            var head_side_angle = new double[nstep];
            var SH = new double[nstep];

            int start_pos = 0;
            int end_pos_s = start_pos + overlap;
            int miter = 0;
            // The loop runs only while the window end is below data_size. With 1024 samples,
            // windows start at 0, 256 and 512, and miter ends at 3.
            while (end_pos_s < data_size)
            {
                var angle_x = Misc.meanOfSegment(dx, start_pos, end_pos_s);
                var angle_y = Misc.meanOfSegment(dy, start_pos, end_pos_s);
                var angle_z = Misc.meanOfSegment(dz, start_pos, end_pos_s);

                var rr = GetAngleXYZ(angle_x, angle_y, angle_z);
                head_top_angle[miter] = rr.head_top_angle;
                head_side_angle[miter] = rr.head_side_angle;

               
                SH[miter] = Misc.GetSignalHeight(dx, start_pos,end_pos_s) + Misc.GetSignalHeight(dy, start_pos, end_pos_s) + Misc.GetSignalHeight(dz, start_pos, end_pos_s);
                start_pos = start_pos + segment;
                end_pos_s = start_pos + overlap;
                miter += 1;
            }

            o.BodyPositionChanges = new double[nstep];
            // Each entry is the largest angle change from window i to either of the next two
            // windows. The last two entries stay 0; with 1024 samples, only index 0 is computed.
            for (int i = 0; i < miter - 2; i++)
            {
                double[] ad = { Math.Abs(head_top_angle[i] - head_top_angle[i + 1]), Math.Abs(head_top_angle[i] - head_top_angle[i + 2]), Math.Abs(head_side_angle[i] - head_side_angle[i + 1]), Math.Abs(head_side_angle[i] - head_side_angle[i + 2]) };
                o.BodyPositionChanges[i] = ad.Max();
            }

            // resize array to miter length
            Array.Resize(ref o.BodyPositionChanges, miter);
            Array.Resize(ref SH, miter);

            o.MovementMap = Misc.Smooth(SH, 5);

            return o;
        }





    }
}
