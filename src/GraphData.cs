using System;
using System.Reactive;

namespace MarketDataEngine
{
	/// <summary>
	/// Represents data to be plotted on a graph.
	/// </summary>
	/// <remarks>
	/// You supply the number of sets of data you'd like, and the number
	/// of points per data set.
	/// </remarks>
	public class GraphData
	{
        /// <summary>
        /// m_sets and m_points track the logical layout only; the arrays always hold MaxSets *
        /// MaxPoints values, so a layout may never exceed that product.
        /// </summary>
        private int m_sets = 0;
        private int m_points = 0;
        private float[] xData;
        private float[] yData;
        private float[] zData;
        private int m_MaxSets = 10;
        private int m_MaxPoints = 100;

        public GraphData(int MaxSets, int MaxPoints)
        {
            m_MaxSets = MaxSets;
            m_MaxPoints = MaxPoints;
            // Allocate sizes the arrays from the maximums, so 10 sets of 100 points gives 1000
            // floats in each array.
            Allocate();
        }

        public GraphData()
        {
            Allocate();
        }

        public void Reset()
        {
            Array.Clear(xData, 0, xData.Length);
            Array.Clear(yData, 0, yData.Length);
            Array.Clear(zData, 0, zData.Length);

            // Reset zeroes every value and then declares the full capacity in use, so the caller
            // must set Sets and Points afterwards if it needs fewer.
            m_sets = m_MaxSets;
            m_points = m_MaxPoints;
        }

        public int MaxSets
        {
            get { return m_MaxSets; }
        }

        public int MaxPoints
        {
            get { return m_MaxPoints; }
        }

        public int Sets
        {
            get
            {
                return m_sets;
            }
            set
            {                
                // Growing reallocates, which discards all existing data, while shrinking keeps it.
                // The new arrays are sized from the maximums, not from the requested count.
                if (m_sets < value)
                {
                    m_sets = value;
                    Allocate();
                }
                else
                    m_sets = value;
            }
        }


        public int Points
        {
            get
            {
                return m_points;
            }

            set
            {
                if (m_points < value)
                {
                    m_points = value;
                    Allocate();
                }
                else
                    m_points = value;
            }
        }

		/// <summary>
		/// Gets the x data.
		/// </summary>
        public float[] XData
        {
            get
            {
                return xData;
            }
        }

		/// <summary>
		/// Gets the y data.
		/// </summary>
        public float[] YData
        {
            get
            {
                return yData;
            }
        }

		/// <summary>
		/// Gets the z data.
		/// </summary>
        public float[] ZData
        {
            get
            {
                return zData;
            }
        }

        public float FindY(float X, int subset)
        {
            // Each set occupies a contiguous block of Points entries starting at subset * Points.
            // With 100 points per set, set 2 spans indices 200 to 299.
            Int32 bestIndex = subset * Points;

            // index to start at (first item for requested subset)
            for (int index = subset * Points; index < subset * Points + Points; index++)
            {
                // first see how far away the current X is from the requested one
                // if new one is better, set the current one to the new better one
                if(Math.Abs(xData[index]-X)<Math.Abs(xData[bestIndex]-X))
                    bestIndex = index;
            }            
            // done!

            if(xData.Length > bestIndex && yData.Length > bestIndex)
                return yData[bestIndex];
            else
                return 0.0f;
        }

        /// <summary>
        /// This replaces the arrays, so any reference taken earlier from XData, YData or ZData
        /// stops seeing later writes.
        /// </summary>
        private void Allocate()
        {
            int count = m_MaxSets * m_MaxPoints;

            xData = new float[count];
            yData = new float[count];
            zData = new float[count];
        }
	}
}
