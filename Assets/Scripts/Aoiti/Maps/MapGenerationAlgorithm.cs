/*
 * Enumerates the map generation algorithms, a second algorithm set, and the hemisphere choice.
 */
using Aoiti.Unity.Mathematics;
using UnityEngine;

namespace Aoiti.Maps
{
	public enum MapGenerationAlgorithm{
		TestNoise, VoronoiTectonic, VoronoiContinents
	}

	public enum MapGenerationAlgorithmV2{
		TectonicRidgeFields
	}
	public enum HemisphereSelection
	{
		Western, Eastern
	}
}
