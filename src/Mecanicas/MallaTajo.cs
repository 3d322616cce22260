using UnityEngine;

namespace RelicsOfAsgard.Mecanicas;

/// <summary>Malla móvil del tajo de Gram.</summary>
/// <remarks>
/// Una cinta en arco de tres filas de vértices: arista interior, filo y borde exterior. El
/// brillo lo llevan los colores de los vértices; la escala del mundo la aporta el transform.
/// </remarks>
internal static class MallaTajo
{
    /// <summary>
    /// 48 segments give 49 columns of 3 vertices, which is 147 vertices. Each segment has 4
    /// triangles, which is 12 indices.
    /// </summary>
    public const int Segmentos = 48;

    /// <summary>Radio del filo, en unidades de la malla.</summary>
    private const float Filo = 0.965f;

    /// <summary>Cuánto baja la arista interior en el centro del arco, en unidades de la malla.</summary>
    private const float Caida = 0.18f;

    public static Mesh Crear(float angulo)
    {
        const int filas = 3;
        int anchoMalla = Segmentos + 1;
        Vector3[] vertices = new Vector3[anchoMalla * filas];
        Vector2[] uv = new Vector2[vertices.Length];
        int[] triangulos = new int[Segmentos * 12];

        // The angle is clamped to 10..359 degrees and centred on +Z. For example, 80° spans ±0.698
        // rad.
        float semi = Mathf.Clamp(angulo, 10f, 359f) * 0.5f * Mathf.Deg2Rad;
        for (int i = 0; i <= Segmentos; i++)
        {
            float t = (float)i / Segmentos;
            float a = Mathf.Lerp(-semi, semi, t);
            Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));

            // En los extremos la cinta se estrecha; en el centro se ensancha hacia dentro y baja.
            float c = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * t)), 0.7f);
            // c is 0 at the ends and 1 in the middle. The ribbon is 0.02 wide at the tips and 0.5
            // at the centre.
            float radioInterior = Mathf.Lerp(0.945f, 0.5f, c);
            int baseVert = i * filas;
            vertices[baseVert] = dir * radioInterior + Vector3.down * (Caida * c);
            uv[baseVert] = new Vector2(t, 0f);

            // Fila del filo.
            vertices[baseVert + 1] = dir * Filo;
            uv[baseVert + 1] = new Vector2(t, 0.5f);

            // Borde exterior.
            vertices[baseVert + 2] = dir;
            uv[baseVert + 2] = new Vector2(t, 1f);

            if (i != Segmentos)
            {
                int tri = i * 12;
                // Row r of column i is vertex i*3 + r, so v + 3 is the same row in the next
                // column.
                for (int r = 0; r < filas - 1; r++)
                {
                    int v = baseVert + r;
                    // Dos triángulos por cada par de filas vecinas.
                    triangulos[tri]     = v;
                    triangulos[tri + 1] = v + 1;
                    triangulos[tri + 2] = v + 4;
                    triangulos[tri + 3] = v;
                    triangulos[tri + 4] = v + 4;
                    triangulos[tri + 5] = v + 3;
                    tri += 6;
                }
            }
        }

        // The fixed bounds enclose the unit arc and its 0.18 drop. The vertex colours start fully
        // transparent until Colorear runs.
        return new Mesh
        {
            name = "RoA_GramTajo",
            vertices = vertices,
            uv = uv,
            triangles = triangulos,
            colors = new Color[vertices.Length],
            bounds = new Bounds(Vector3.zero, new Vector3(2.2f, 0.6f, 2.2f))
        };
    }

    /// <summary>
    /// Desvanece los vértices conforme pasa el tiempo, recorriéndolos en el sentido del golpe.
    /// </summary>
    /// <remarks>
    /// <c>barrido</c> es la fracción de la duración en que la hoja sigue abierta; el resto se
    /// emplea en apagarse.
    /// </remarks>
    public static void Colorear(Mesh malla, Color[] colores, float t, float barrido, bool derechaAIzquierda)
    {
        // Frente del barrido: recorre todo el arco, y algo más, mientras dura el barrido.
        float onda = Mathf.Clamp01(t / Mathf.Max(0.01f, barrido)) * 1.25f;

        // El apagado es parejo en todo el arco: ninguna zona se traga a las demás.
        float fundido = t <= barrido
            ? 1f
            : 1f - Mathf.SmoothStep(0f, 1f, (t - barrido) / Mathf.Max(0.01f, 1f - barrido));

        // Frío en el filo y el borde; cálido, más tenue, en la arista interior.
        Color frio = new Color(1f, 1f, 1f, 1f);
        Color calido = new Color(1f, 0.62f, 0.25f, 1f);

        for (int i = 0; i <= Segmentos; i++)
        {
            float pos = (float)i / Segmentos;
            // e runs along the strike direction, so the front always starts at the side the blow
            // comes from.
            float e = derechaAIzquierda ? 1f - pos : pos;

            // Detrás del frente se apaga poco a poco; delante de él se corta enseguida.
            float visible = e <= onda
                ? Mathf.Exp(-(onda - e) * 3.2f)
                : 1f - Mathf.Clamp01((e - onda) / 0.06f);

            // Más tenue en los extremos del arco.
            float grosor = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * pos)), 0.35f);
            float intensidad = visible * grosor * fundido;

            // The inner edge is drawn at 80% of the intensity of the other two rows.
            colores[i * 3]     = new Color(calido.r, calido.g, calido.b, intensidad * 0.8f);
            colores[i * 3 + 1] = new Color(frio.r, frio.g, frio.b, intensidad);
            colores[i * 3 + 2] = new Color(frio.r, frio.g, frio.b, intensidad);
        }
        // colores must have the mesh's vertex count and follow the i*3 + row layout used by Crear.
        malla.colors = colores;
    }
}
