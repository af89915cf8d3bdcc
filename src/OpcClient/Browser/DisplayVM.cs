/*
 * Keeps a WinForms Chart and an observable list holding the same MySeries objects in the same
 * order, so a position in Series is the index that values refer to. Points are added and the chart
 * is refreshed inside DispatchService.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms.DataVisualization.Charting;
using OPCClient.Utils;
using OPCClient.VM;

namespace OPCClient
{
    /// <summary>
    /// One value of a series: the series' index in the chart, the time and the value.
    /// </summary>
    class ValueCollection
    {
        public ValueCollection(int series, object x, object y)
        {
            Series = series;
            XValue = x;
            YValue = y;
        }

        public int Series { get; private set; }
        public object XValue { get; private set; }
        public object YValue { get; private set; }
    }

    /// <summary>
    /// The chart of the subscription, a series per monitored item.
    /// </summary>
    class DisplayVM : ViewModelBase
    {
        public DisplayVM()
        {
            Chart.ChartAreas.Add(new ChartArea());
            Chart.Legends.Add(new Legend());
        }

        public Chart Chart { get; } = new Chart();

        public ObservableCollection<MySeries> Series { get; } = new ObservableCollection<MySeries>();

        public void AddSeries(List<MySeries> series, bool update)
        {
            foreach (var s in series)
            {
                // Every series takes DateTime x values, so XValue and row keys are expected to be
                // times.
                s.XValueType = ChartValueType.DateTime;
                Chart.Series.Add(s);
                Series.Add(s);
            }
            // Passing false lets several batches be added before a single refresh.
            if (update)
                UpdateChart();
        }

        public void RemoveSeries(MySeries series)
        {
            // Removing a series shifts later ones down one place, so an index taken earlier then
            // names the next series.
            Series.Remove(series);
            Chart.Series.Remove(series);
            UpdateChart();
        }

        public void AddValues(List<ValueCollection> values)
        {
            DispatchService.Invoke(() =>
            {
                foreach (var v in values)
                    if (v.Series >= 0 && v.YValue != null)
                        Series[v.Series].Points.AddXY(v.XValue, v.YValue);
            });
        }

        /// <summary>Each row adds a point to every series that has a value in it.</summary>
        public void AddValues(Dictionary<object, object[]> rows)
        {
            DispatchService.Invoke(() =>
            {
                foreach (var row in rows)
                    for (int i = 0; i < Series.Count && i < row.Value.Length; i++)
                        if (row.Value[i] != null)
                            Series[i].Points.AddXY(row.Key, row.Value[i]);
            });
        }

        public void UpdateChart()
        {
            DispatchService.Invoke(() =>
            {
                // Auto axis ranges are recomputed for the current points before the redraw.
                Chart.ResetAutoValues();
                Chart.Invalidate();
            });
        }
    }
}
