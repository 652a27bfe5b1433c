/*
 * Draws a uniformly distributed number from an interval, rounds it to a clamped number of
 * decimals, and optionally negates it at random. Without a seed, one generator per component
 * instance is shared across solves, so each solve gives new values. With a seed, a fresh generator
 * is seeded from the seed and the iteration index, so repeated solves give the same values but
 * each iteration gets its own.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace MireVia.PluginGrasshopper.Components.Data;

public class RandomNumber : DiversComponent
{
  public RandomNumber() : base("Random Number", "RandNum",
    "Generates a random number within a domain.", "Data") { }
  public override Guid ComponentGuid => new("b8e0d347-1f5c-4a29-93e7-6d4c20f18b35");

  protected override void RegisterInputParams(GH_InputParamManager pManager)
  {
    pManager.AddIntervalParameter("Domain", "D", "Interval from which to draw the random number.", GH_ParamAccess.item);
    pManager.AddBooleanParameter("Random Sign", "RS",
      "When true, randomly negate the result after it has been generated and rounded.", GH_ParamAccess.item, false);
    pManager[1].Optional = true;
    pManager.AddIntegerParameter("Decimals", "N",
      "Number of decimal places to round to (0 – 10). Defaults to 0.", GH_ParamAccess.item);
    pManager[2].Optional = true;
    pManager.AddIntegerParameter("Seed", "S",
      "Optional random seed. If set, the output will be consistent for the same seed and inputs.", GH_ParamAccess.item);
    pManager[3].Optional = true;
  }

  protected override void RegisterOutputParams(GH_OutputParamManager pManager) =>
    pManager.AddNumberParameter("Random Number", "R",
      "The generated (or last cached) random number.", GH_ParamAccess.item);

  /// <summary>
  /// Seeded from a new GUID's hash so separate component instances start from different sequences.
  /// The generator lives as long as the component.
  /// </summary>
  private readonly System.Random _rng = new(Guid.NewGuid().GetHashCode());

  protected override void SolveInstance(IGH_DataAccess DA)
  {
    Interval domain = Interval.Unset;
    bool randomSign = false;
    int decimals = 0;
    int seed = 0;

    // hasSeed is false when the seed input is empty, which selects the shared generator below.
    bool hasSeed = DA.GetData(3, ref seed);
    if (!DA.GetData(0, ref domain))
    {
      return;
    }
    DA.GetData(1, ref randomSign);
    DA.GetData(2, ref decimals);

    // A zero-length interval is rejected, since it would always produce its single endpoint.
    if (!domain.IsValid || double.IsNaN(domain.T0) || double.IsNaN(domain.T1) || domain.Length == 0)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Domain is invalid.");
      return;
    }

    // Clamps to 0–10; for example, 15 becomes 10 and -2 becomes 0.
    decimals = Math.Max(0, Math.Min(10, decimals));

    // Normalizing the bounds lets reversed intervals such as 10 to 0 work like 0 to 10.
    double lo = Math.Min(domain.T0, domain.T1);
    double hi = Math.Max(domain.T0, domain.T1);

    // Mixing in the iteration keeps items of one solve from repeating each other. For example,
    // seed 7 at iteration 0 uses 7, and at iteration 1 uses 7 ^ 1000003.
    Random rng = hasSeed ? new Random(seed ^ (DA.Iteration * 1000003)) : _rng;
    // NextDouble is in [0, 1), so raw lies in [lo, hi).
    double raw = lo + (rng.NextDouble() * (hi - lo));
    double rounded = Round(raw, decimals);

    // The sign is flipped after rounding, using another draw from the same generator.
    if (randomSign && rng.Next(2) == 0)
    {
      rounded = -rounded;
    }

    DA.SetData(0, rounded);
  }

  private static double Round(double value, int decimals)
  {
    decimal scale = decimal.One;
    for (int i = 0; i < decimals; i++)
    {
      scale *= 10;
    }
    decimal d = (decimal)value * scale;
    // Scaling happens in decimal and midpoints round away from zero. For example, 2.345 at 2
    // decimals becomes 234.5, then 235, then 2.35.
    return (double)(Math.Round(d, 0, MidpointRounding.AwayFromZero) / scale);
  }
}
