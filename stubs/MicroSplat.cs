// Stand-in for the MicroSplat terrain shader's components (JBooth.MicroSplat): the terrain, its template material
// and its keyword asset, plain data the host fills.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JBooth.MicroSplat
{
    public class MicroSplatTerrain : MonoBehaviour
    {
        public Terrain terrain;
        public Material templateMaterial;
        public MicroSplatKeywords keywordSO;
    }

    public class MicroSplatKeywords : Object
    {
        public List<string> keywords = new List<string>();
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }
}
