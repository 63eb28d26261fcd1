using Unity.Mathematics;

public static class TrafficCarColorPicker
{
    /// <summary>
    /// List of common car colors and their relative weights
    /// </summary>
    private static readonly (float4 color, float probability)[] Colors = 
    {
        (new float4(0.95f, 0.95f, 0.95f, 1), 26f),    // White
        (new float4(0.05f, 0.05f, 0.05f, 1), 21f),    // Black
        (new float4(0.75f, 0.75f, 0.78f, 1), 18f),    // Silver
        (new float4(0.25f, 0.25f, 0.27f, 1), 14f),    // Gray
        (new float4(0.05f, 0.20f, 0.50f, 1), 8f),    // Blue
        (new float4(0.80f, 0.10f, 0.10f, 1), 6f),    // Red
        (new float4(0.76f, 0.69f, 0.57f, 1), 3f),    // Sandy Beach
        (new float4(0.10f, 0.35f, 0.15f, 1), 1.5f),    // Dark Green
        (new float4(0.95f, 0.75f, 0.10f, 1), 1f),    // Yellow
        (new float4(0.80f, 0.40f, 0.05f, 1), 0.5f),    // Orange
        (new float4(0.30f, 0.10f, 0.40f, 1), 0.5f),    // Purple
        (new float4(0.0f, 0.50f, 0.60f, 1), 0.5f)     // Teal
    };

    /// <summary>
    /// Generates a color based on position and extra seed
    /// </summary>
    /// <param name="position">World position for position-based randomization</param>
    /// <param name="extraSeed">Extra seed value for additional randomization</param>
    /// <returns>A color as float4 RGBA</returns>
    public static float4 Pick(float3 position, uint extraSeed)
    {
        // Create a unique seed based on position and extra seed
        var positionAsUint = math.asuint(position);
        // Raw float bits feed the hash, so identical positions and seed always give the same
        // colour, while even a tiny position change can give a different one.
        var hash = math.hash(new uint4(positionAsUint.x, positionAsUint.y, positionAsUint.z, extraSeed));

        // Convert hash to a float between 0 and 1
        float randomValue = (float)hash / uint.MaxValue;

        // Calculate total probability weight
        float totalWeight = 0;
        // The weights here add up to 100, so each weight reads as a percentage; the table need not
        // sum to any fixed total.
        foreach (var (_, probability) in Colors)
        {
            totalWeight += probability;
        }

        // Scale random value by total weight
        float weightedRandom = randomValue * totalWeight;

        // Find the color that corresponds to our random value
        float weightSum = 0;
        // Walks the cumulative weights. For example, a random value of 0.5 gives 50: white ends at
        // 26, black at 47 and silver at 65, so silver is picked.
        foreach (var (color, probability) in Colors)
        {
            weightSum += probability;
            // The comparison is inclusive, so a random value of exactly 1 still lands on the last
            // entry.
            if (weightedRandom <= weightSum)
            {
                // Add slight variation to the base color
                return ApplyColorVariation(color, extraSeed);
            }
        }

        // Fallback to white if something goes wrong
        return ApplyColorVariation(Colors[0].color, extraSeed);
    }

    /// <summary>
    /// Applies a slight random variation to a base color
    /// </summary>
    public static float4 ApplyColorVariation(float4 color, uint seed)
    {
        // Generate a small random variation
        var variationHash = math.hash(new uint2(seed, seed * 1664525u + 1013904223u));
        // Depends only on the seed, not the position. The same offset, within ±0.03, is added to
        // r, g and b, so it shifts brightness rather than hue.
        float variation = ((float)variationHash / uint.MaxValue - 0.5f) * 0.06f; // ±3% variation
        
        // Apply variation while keeping the color in valid range
        return new float4(
            math.saturate(color.xyz + variation),
            color.w
        );
    }
}
