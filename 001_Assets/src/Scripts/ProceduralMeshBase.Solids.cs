/*
 * Builds procedural mesh geometry by appending to the shared Vertices, Normals, uvs and Triangles
 * lists that ProceduralMeshBase keeps for the mesh being built. AddRevolvedArc sweeps a
 * semicircular profile around an axis to make a grid of points, then hands that grid to
 * AddGridMesh. AddGridMesh turns the grid either into shared smooth-shaded vertices with radial
 * normals, or into separate per-cell quads. The smaller Add methods only derive corner points or
 * fill in the default texture range (begin zero, size one) before forwarding to other builders.
 * Awake must run first so that meshFilter and GeneratedMesh exist before any rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// @addtogroup Visual
/// @{

/// @brief 専用マテリアルが必要な非動的立体を作るクラスのベースクラス
public abstract partial class ProceduralMeshBase : MonoBehaviour
{
    /// <summary>
    /// 頂点の格子からメッシュを作成する
    /// </summary>
    /// <param name="originVertArray">頂点の格子</param>
    /// <param name="center">メッシュの中心（法線ベクトルの計算に必要)</param>
    /// <param name="useTextureMapping">True = テクスチャマッピングあり</param>
    /// <param name="textrueSliceBegin">テクスチャの始点</param>
    /// <param name="textureSlicePlace">テクスチャの切片の大きさ</param>
    /// <param name="reverseCulling">True = 法線を反転する</param>
    /// <param name="smoothShading">True = 頂点を共有して滑らかな陰影にする</param>
    /// <param name="textureMappingOriginVectHeight">最下部の頂点のテクスチャ座標の高さの割合</param>
    /// <param name="textureMappingEndVectHeightPadding">最上部の頂点のテクスチャ座標の高さの割合</param>
    protected void AddGridMesh(
        Vector3[][] originVertArray, 
        Vector3 center,
        bool useTextureMapping,
        Vector2 textrueSliceBegin,
        Vector2 textureSlicePlace,
        bool reverseCulling,
        bool smoothShading,
        float textureMappingOriginVectHeight,
        float textureMappingEndVectHeightPadding)
    {
        // Negating the width makes u decrease as the column index grows. With begin.x 0, place.x 1
        // and 3 columns, u runs 0, -0.5, -1. Vector2 is a struct, so the caller's value is not
        // changed.
        textureSlicePlace.x *= -1;
        // Smooth shading appends each grid point exactly once, so neighbouring cells share
        // vertices and normals. The triangles below index into these shared vertices, starting
        // from the count taken before anything is appended.
        if (smoothShading == true)
        {
            //あらかじめ参照頂点数を収集しておいて面を作成するときのリスト作成のときに値を使う
            int vertListOriginArrayNumber = Vertices.Count;
            //法線の向きを反転するときに-1を掛ける
            float cullingShadowCommonMultiply = reverseCulling ? -1 : 1;
            if (useTextureMapping == true)
            {
                //UV展開法でレンダリングする
                //====================ここから展開図のためのUV作成
                Vector2 textureMappingOriginX = Vector2.right * textureSlicePlace.x / (originVertArray.Length - 1);
                Vector2 textureMappingOriginZ = Vector2.up * textureSlicePlace.y / (originVertArray[0].Length - 1);

                // Vertices go in column-major order: every row of column 0, then every row of
                // column 1, and so on. The index formula in the triangle loop depends on this
                // order.
                for (int vertArray = 0; vertArray < originVertArray.Length; vertArray++)
                {
                    //最下部の頂点のUV設定
                    Vertices.Add(originVertArray[vertArray][0]);
                    Normals.Add((originVertArray[vertArray][0] - center).normalized * cullingShadowCommonMultiply);
                    // The bottom row uses textureMappingOriginVectHeight in place of row 0, so a
                    // fractional value such as 0.382 starts the first band part-way into a full
                    // step.
                    uvs.Add(textrueSliceBegin + textureMappingOriginX * vertArray + textureMappingOriginZ * textureMappingOriginVectHeight);
                    for (int vert = 1; vert < originVertArray[vertArray].Length -1; vert++)
                    {
                        Vertices.Add(originVertArray[vertArray][vert]);
                        Normals.Add((originVertArray[vertArray][vert] - center).normalized * cullingShadowCommonMultiply);
                        uvs.Add(textrueSliceBegin + textureMappingOriginX * vertArray + textureMappingOriginZ * vert);
                    }
                    //最上部の頂点のUV設定
                    Vertices.Add(originVertArray[vertArray][originVertArray[vertArray].Length - 1]);
                    Normals.Add((originVertArray[vertArray][originVertArray[vertArray].Length-1] - center).normalized * cullingShadowCommonMultiply);
                    // The top row uses (rows - 2 + textureMappingEndVectHeightPadding) in place of
                    // (rows - 1). With 5 rows and padding 1 this gives 4, the regular spacing.
                    // With padding 0.546 the last band is about half as tall.
                    uvs.Add(textrueSliceBegin + textureMappingOriginX * vertArray + textureMappingOriginZ * (originVertArray[vertArray].Length - 2 + textureMappingEndVectHeightPadding));
                }
            }
            else
            {
                // Without texture mapping, only positions and radial normals are appended, in the
                // same column-major order.
                for (int vertArray = 0; vertArray < originVertArray.Length; vertArray++)
                {
                    for (int vert = 0; vert < originVertArray[vertArray].Length; vert++)
                    {
                        Vertices.Add(originVertArray[vertArray][vert]);
                        Normals.Add((originVertArray[vertArray][vert] - center).normalized * cullingShadowCommonMultiply);
                    }
                }
            }

            // The stride is the length of the current column, so every column must have the same
            // number of rows. With base 0, 3 rows, column 0 and row 0, the corners are 3, 4, 1 and
            // 0: next column row 0, next column row 1, this column row 1, this column row 0.
            for (int vertArray= 0; vertArray < originVertArray.Length - 1; vertArray++)
            {
                for (int vert = 0; vert < originVertArray[vertArray].Length - 1; vert++)
                {
                    int[] allocThree = new int[4];
                    allocThree[0] = vertListOriginArrayNumber + originVertArray[vertArray].Length * (vertArray + 1) + vert;
                    allocThree[1] = vertListOriginArrayNumber + originVertArray[vertArray].Length * (vertArray + 1) + (vert + 1);
                    allocThree[2] = vertListOriginArrayNumber + originVertArray[vertArray].Length * vertArray + (vert + 1);
                    allocThree[3] = vertListOriginArrayNumber + originVertArray[vertArray].Length * vertArray + vert;
                    // The two triangles (a,b,c) and (c,d,a) share the diagonal a–c. Keeping this
                    // winding order decides which side faces outward; reverseCulling flips it by
                    // reversing the column order before the call.
                    Triangles.Add(allocThree[0]);
                    Triangles.Add(allocThree[1]);
                    Triangles.Add(allocThree[2]);
                    Triangles.Add(allocThree[2]);
                    Triangles.Add(allocThree[3]);
                    Triangles.Add(allocThree[0]);
                }
            }
        }
        else
        {
            //UV展開法でレンダリングする
            //====================ここから展開図のためのUV作成
            if (useTextureMapping == true)
            {
                // The flat-shaded path first computes the same UV grid as the smooth path into a
                // separate array. Each cell can then be passed to AddQuad together with its four
                // corner UVs, and no vertex is shared between cells.
                Vector2[][] set_Vect_Plane = new Vector2[originVertArray.Length][];
                Vector2 textureMappingOriginX = Vector2.right * textureSlicePlace.x / (originVertArray.Length - 1);
                Vector2 textureMappingOriginZ = Vector2.up * textureSlicePlace.y / (originVertArray[0].Length - 1);
                for (int vertArray = 0; vertArray < originVertArray.Length; vertArray++)
                {
                    set_Vect_Plane[vertArray] = new Vector2[originVertArray[vertArray].Length];
                    set_Vect_Plane[vertArray][0] = textrueSliceBegin + textureMappingOriginX * vertArray + textureMappingOriginZ * textureMappingOriginVectHeight;
                    for (int vert = 1; vert < originVertArray[vertArray].Length - 1; vert++)
                    {
                        set_Vect_Plane[vertArray][vert] = textrueSliceBegin + textureMappingOriginX * vertArray + textureMappingOriginZ * vert;
                    }
                    set_Vect_Plane[vertArray][originVertArray[vertArray].Length - 1] = textrueSliceBegin + textureMappingOriginX * vertArray + textureMappingOriginZ * (originVertArray[vertArray].Length - 2 + textureMappingEndVectHeightPadding);
                }
                for (int set_Val = 0; set_Val < originVertArray.Length - 1; set_Val++)
                {
                    for (int vert = 0; vert < originVertArray[set_Val].Length - 1; vert++)
                    {
                        // The corners are passed in the same order as the smooth path: next column
                        // row j, next column row j+1, this column row j+1, this column row j. Both
                        // paths therefore give the same facing.
                        AddQuad(originVertArray[set_Val + 1][vert], originVertArray[set_Val + 1][vert + 1], originVertArray[set_Val][vert + 1], originVertArray[set_Val][vert], set_Vect_Plane[set_Val + 1][vert], set_Vect_Plane[set_Val + 1][vert + 1], set_Vect_Plane[set_Val][vert + 1], set_Vect_Plane[set_Val][vert]);
                    }
                }
            }
            else
            {
                for (int set_Val = 0; set_Val < originVertArray.Length - 1; set_Val++)
                {
                    for (int vert = 0; vert < originVertArray[set_Val].Length - 1; vert++)
                    {
                        // AddQuadFace receives the same corner order, without UVs.
                        AddQuadFace(originVertArray[set_Val + 1][vert], originVertArray[set_Val + 1][vert + 1], originVertArray[set_Val][vert + 1], originVertArray[set_Val][vert]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 円弧を回転させた曲面を作成します
    /// </summary>
    /// <param name="CenterPosition">中心の位置</param>
    /// <param name="CenterDirection">中心の向き</param>
    /// <param name="DirectionVert_1">回転の基準となる向き</param>
    /// <param name="Radius">半径</param>
    /// <param name="Side">回転方向の分割数</param>
    /// <param name="Height">円弧方向の分割数</param>
    /// <param name="partialArc">部分円柱(角度指定)を作るかどうか。trueだと部分円柱が出来る</param>
    /// <param name="partialArcBeginAngle">部分円柱の始点角度</param>
    /// <param name="partialArcEndAngle">部分円柱の終点角度</param>
    /// <param name="useNormalTextureMapping">True = 円弧の始点と終点を指定する</param>
    /// <param name="textureMappingOriginVectHeight">円弧の始点(ラジアン)</param>
    /// <param name="textureMappingEndVectHeightPadding">円弧の終点(ラジアン)</param>
    /// <param name="useTextureMapping">テクスチャマッピングを使うかどうか</param>
    /// <param name="fitTextureToSize">True = テクスチャの大きさを立体の大きさに合わせる</param>
    /// <param name="textrueSliceBegin">テクスチャの始点</param>
    /// <param name="textureSlicePlace">テクスチャの切片の大きさ</param>
    /// <param name="reverseCulling">True = 内側が描画対象</param> 
    /// <param name="smoothShading">True = 頂点を共有して滑らかな陰影にする</param>
    protected void AddRevolvedArc(Vector3 CenterPosition, Vector3 CenterDirection, Vector3 DirectionVert_1, float Radius, int Side, int Height, bool partialArc, float partialArcBeginAngle, float partialArcEndAngle, bool useNormalTextureMapping, float textureMappingOriginVectHeight, float textureMappingEndVectHeightPadding, bool useTextureMapping, bool fitTextureToSize, Vector2 textrueSliceBegin, Vector2 textureSlicePlace, bool reverseCulling, bool smoothShading)
    {
        // A radius below 1E-4 adds nothing to the mesh.
        if (Radius < 1E-4f)
        {
            return;
        }

        // The axis of revolution is perpendicular to both given directions. The profile's height
        // runs along this axis.
        Vector3 ReverseDirection = Vector3.Cross(CenterDirection, DirectionVert_1).normalized;
        // This is the angle step along the half circle from 0 to PI. With Height 4 it is PI/4,
        // about 0.785.
        float Perimeter = Mathf.PI / Height;
        List<Vector2> CirclePos = new List<Vector2>();
        Vector3[][] vertex_Height_Side = new Vector3[Side + 1][];
        float first_Height_per = 0;
        float end_Height_per = 1;
        if (useNormalTextureMapping == true)
        {

            // Example with Height 4, start 0.3 and end 2.0: start/step is 0.382, so circleHeight
            // is 1 and first_Height_per is 0.382. end/step is 2.546, so circleHeighte is 2 and
            // end_Height_per is 0.546. The profile becomes the start angle, steps 1 and 2, then
            // the end angle.
            int circleHeight = Mathf.FloorToInt(textureMappingOriginVectHeight / Perimeter) + 1;
            int circleHeighte = Mathf.CeilToInt(textureMappingEndVectHeightPadding / Perimeter) - 1;
            first_Height_per = textureMappingOriginVectHeight / Perimeter - (circleHeight - 1);
            end_Height_per = textureMappingEndVectHeightPadding / Perimeter - circleHeighte;

            // A profile point (sin t, -cos t) runs from (0,-1) at t = 0 to (0,1) at t = PI. x
            // scales the radial direction and y is the height along the axis.
            CirclePos.Add(new Vector2(Mathf.Sin(textureMappingOriginVectHeight), -Mathf.Cos(textureMappingOriginVectHeight)));
            for (int Max = circleHeight; Max <= circleHeighte; Max++)
            {
                CirclePos.Add(new Vector2(Mathf.Sin(Perimeter * Max), -Mathf.Cos(Perimeter * Max)));
            }
            CirclePos.Add(new Vector2(Mathf.Sin(textureMappingEndVectHeightPadding), -Mathf.Cos(textureMappingEndVectHeightPadding)));

            // This scales the height so that each full step covers step/PI of the original slice.
            // In the example, the factor is 0.785*3/PI = 0.75. Spread over 3 row gaps, each step
            // gets 0.25, so the bottom v becomes 0.382*0.25 = 0.0955, which is 0.3/PI. The begin
            // offset shifts by the skipped steps, here 0.
            textureSlicePlace.y *= (Perimeter* (circleHeighte - circleHeight + 2)) / Mathf.PI;
            textrueSliceBegin.y += (Perimeter * (circleHeight - 1)) / Mathf.PI;
        }
        else
        {
            // Without custom angles, the whole profile from 0 to PI is used: Height+1 evenly
            // spaced points, with the first fraction 0 and the last fraction 1.
            textureMappingOriginVectHeight = 0;
            textureMappingEndVectHeightPadding = Mathf.PI;
            for (int Height_Count = 0; Height_Count <= Height; Height_Count++)
            {
                CirclePos.Add(new Vector2(Mathf.Sin(Perimeter * Height_Count), -Mathf.Cos(Perimeter * Height_Count)));
            }
        }

        if (!partialArc)
        {
            // A full revolution runs from 0 to 360 degrees. The first and last columns then
            // coincide, which gives the seam its own u values.
            partialArcBeginAngle=0;
            partialArcEndAngle = 360;
        }
        float siteBeginAngle = partialArcBeginAngle * Mathf.Deg2Rad;
        float partialResultAngle = (partialArcEndAngle - partialArcBeginAngle) * Mathf.Deg2Rad;
        // There are Side+1 columns. With a range of 90 degrees and Side 3, the columns sit at 0,
        // 30, 60 and 90 degrees from the begin angle.
        float circlePerSide = partialResultAngle / Side;
        for (int vert_Loop = 0; vert_Loop <= Side; vert_Loop++)
        {
            float circleLerp = siteBeginAngle + circlePerSide * vert_Loop;
            // This is the radial direction at this column's angle in the plane of DirectionVert_1
            // and CenterDirection. It has length Radius when those two are perpendicular unit
            // vectors.
            Vector3 circlePos = (DirectionVert_1 * Mathf.Sin(circleLerp) + CenterDirection * Mathf.Cos(circleLerp)) * Radius;
            Vector3 forwardPositionInHeight = ReverseDirection * Radius;
            vertex_Height_Side[vert_Loop] = new Vector3[CirclePos.Count];
            for (int Set_Vert = 0; Set_Vert < CirclePos.Count; Set_Vert++)
            {
                // When the input directions are perpendicular unit vectors, each point lies on a
                // sphere of radius Radius about CenterPosition. Its distance from the axis is sin
                // t times Radius, and its height is -cos t times Radius.
                vertex_Height_Side[vert_Loop][Set_Vert] = CenterPosition + circlePos* CirclePos[Set_Vert].x+ forwardPositionInHeight * CirclePos[Set_Vert].y;
            }
        }

        //ここから展開図用の頂点情報定義
        if (fitTextureToSize == true)
        {
            // Fitting to size multiplies the width by the arc length (angle range times Radius)
            // and the height by the half-circle length (PI times Radius). This happens after any
            // height rescale above.
            textureSlicePlace.x *= partialResultAngle * Radius;
            textureSlicePlace.y *= Mathf.PI * Radius;
        }
        if (reverseCulling == true)
        {
            // Reversing the column order flips the triangle winding. AddGridMesh also negates the
            // normals for the same flag, so the inner side is drawn.
            vertex_Height_Side = vertex_Height_Side.Reverse().ToArray();
        }
        //共通メソッドの呼び出し
        AddGridMesh(vertex_Height_Side, CenterPosition, useTextureMapping, textrueSliceBegin, textureSlicePlace, reverseCulling, smoothShading, first_Height_per, end_Height_per);
    }

    /// <summary>
    /// 2つ目のベクトルの方向の直線から1つ目のベクトルまでの距離を算出します
    /// </summary>
    /// <param name="CenterDirection">Center direction.</param>
    /// <param name="DirectionVert_1">Direction vert 1.</param>
    public static float PerpendicularDistance(Vector3 CenterDirection, Vector3 DirectionVert_1)
    {
        // The cross product's magnitude divided by |b| is the distance from point a to the line
        // through the origin along b. b must be non-zero.
        return Vector3.Cross(CenterDirection, DirectionVert_1).magnitude / DirectionVert_1.magnitude;
    }

    /// <summary>
    /// 2つ目のベクトルの方向の直線から1つ目のベクトルまでの距離を算出します
    /// </summary>
    public static float LineDistance(Vector3 CenterDirection, Vector3 DirectionVert_1)
    {
        // This is the same formula as PerpendicularDistance: |a × b| / |b|.
        return Vector3.Cross(CenterDirection, DirectionVert_1).magnitude / DirectionVert_1.magnitude;
    }

    /// <summary>
    /// メッシュを作り直します
    /// </summary>
    private void RefreshMesh()
    {
        // All rebuilding is delegated to Rebuild.
        Rebuild();
    }

    /// <summary>
    /// メッシュフィルターの参照とメッシュを用意します
    /// </summary>
    private void Awake()
    {
        // The MeshFilter reference and an empty Mesh are prepared here, before any rebuild can use
        // them.
        meshFilter = GetComponent<MeshFilter>();
        GeneratedMesh = new Mesh();
    }

    /// <summary>
    /// 基本的なサイズが変わったことを記録します
    /// </summary>
    private void MarkDirty3()
    {
        // Only the flag is set here. No geometry changes until a rebuild reads it.
        meshDirty = true;
    }

    /// <summary>
    /// 中心を基準に筒状の立体を作成します
    /// </summary>
    /// <param name="centerPosition">中心の位置.</param>
    /// <param name="centerDirection">前方向.</param>
    /// <param name="directionVert_1">y軸の向き.</param>
    /// <param name="radius">半径.</param>
    protected void AddCylinderCentered(
        Vector3 centerPosition, 
        Vector3 centerDirection, 
        Vector3 directionVert_1, 
        float radius, 
        float row, 
        float upScale,
        int side,
        int height,
        bool arcPartial,
        float arcPartialBeginAngle,
        float arcPartialEndAngle,
        bool useNormalTextureMapping,
        bool useTextureMapping, 
        bool cullingAcceptView, 
        bool reverseCulling)
    {
        //---------------------ここから座標設定-------------------------------------------------------
        Vector3 ReverseDirection = Vector3.Cross(centerDirection, directionVert_1).normalized;
        // These two points lie on the axis, half a radius below and half a radius above the
        // center. They are one radius apart, with the center midway between them.
        Vector3 HalfConeShapePointVertex = centerPosition - ReverseDirection * radius * 0.5f;
        Vector3 HalfConeShape_Upperpart = HalfConeShapePointVertex + ReverseDirection * radius;
        
        // The two points are forwarded with the default texture range, a begin of zero and a size
        // of one.
        AddAnnulusSection(HalfConeShapePointVertex, HalfConeShape_Upperpart, centerDirection, directionVert_1, radius, row, upScale, side, height, arcPartial, arcPartialBeginAngle, arcPartialEndAngle, useNormalTextureMapping, useTextureMapping, Vector2.zero, Vector2.one, cullingAcceptView, reverseCulling);
    }

    /// <summary>
    /// 2つの頂点列の間を帯状の面でつなぐ
    /// </summary>
    /// <param name="CenterArray">上側の頂点列.</param>
    /// <param name="BottomArray">下側の頂点列.</param>
    /// <param name="CenterUv">上側の頂点のテクスチャ座標(nullだとテクスチャマッピングなし).</param>
    /// <param name="BottomUv">下側の頂点のテクスチャ座標.</param>
    /// <param name="centerPosition">Center position.</param>
    /// <param name="UniformNormalVector">全頂点に共通の法線ベクトル.</param>
    /// <param name="wayToHeight">頂点列の間の分割数.</param>
    /// <param name="textureSliceBegin">テクスチャの始点.</param>
    /// <param name="textureSlicePlace">テクスチャの切片の大きさ.</param>
    protected void AddQuadStrip(
        Vector3[] CenterArray,
        Vector3[] BottomArray, 
        Vector2[] CenterUv,
        Vector2[] BottomUv, 
        Vector3 centerPosition,
        Vector3 UniformNormalVector,
        int wayToHeight,
        Vector2 textureSliceBegin,
        Vector2 textureSlicePlace,
        float cursorMultiXandZ=0)
    {
        // The vertex count before appending is the base index for this strip's triangles.
        int count = Vertices.Count;

        if (CenterUv != null)
        {
            // Adding 0.5 to half the input UV maps inputs in the range -1 to 1 onto 0 to 1. With
            // cursorMultiXandZ 0, an input of (-1,-1) gives (0,0).
            Vector2 TextureOffset = new Vector2(0.5f, 0.5f + cursorMultiXandZ);

            for (int Edge = 0; Edge < CenterArray.Length; Edge++)
            {
                // Each column is split into wayToHeight equal steps from its bottom point to its
                // top point. wayToHeight must be at least 1.
                Vector3 CubeVert = (CenterArray[Edge] - BottomArray[Edge]) / wayToHeight;
                // The bottom UV is halved, shifted down by cursorMultiXandZ and scaled by the
                // slice size. Together with TextureOffset, this sets the UV of the column's first
                // vertex.
                Vector2 DrivingForce = BottomUv[Edge] * 0.5f;
                DrivingForce.y -= cursorMultiXandZ;
                DrivingForce.x *= textureSlicePlace.x;
                DrivingForce.y *= textureSlicePlace.y;

                // The per-step UV change is half the top-minus-bottom UV difference, shifted by
                // cursorMultiXandZ, and split evenly over wayToHeight steps.
                Vector2 TexturePerOffset = (CenterUv[Edge] - BottomUv[Edge]) * 0.5f;
                TexturePerOffset.y -= cursorMultiXandZ;
                TexturePerOffset.x *= textureSlicePlace.x / wayToHeight;
                TexturePerOffset.y *= textureSlicePlace.y / wayToHeight;

                // Each column gets wayToHeight+1 vertices, with both end points included, and all
                // of them get the same normal.
                for (int CubeOffset = 0; CubeOffset <= wayToHeight; CubeOffset++)
                {
                    Vertices.Add(BottomArray[Edge] + CubeVert * CubeOffset);
                    Normals.Add(UniformNormalVector);
                    uvs.Add(TextureOffset + textureSliceBegin + DrivingForce + TexturePerOffset * CubeOffset);
                }
            }
        }
        else
        {
            // Without UVs, only positions and the shared normal are appended, using the same
            // stride.
            for (int Edge = 0; Edge < CenterArray.Length; Edge++)
            {
                Vector3 CubeVert = (CenterArray[Edge] - BottomArray[Edge]) / wayToHeight;
                for (int CubeOffset = 0; CubeOffset <= wayToHeight; CubeOffset++)
                {
                    Vertices.Add(BottomArray[Edge] + CubeVert * CubeOffset);
                    Normals.Add(UniformNormalVector);
                }
            }
        }

        // Columns have a stride of wayToHeight+1. With base 10, wayToHeight 2, Edge 0 and step 0,
        // the corners are 10, 11, 14 and 13.
        for (int Edge = 0; Edge < CenterArray.Length - 1; Edge++)
        {
            for (int CubeOffset = 0; CubeOffset < wayToHeight; CubeOffset++)
            {
                int[] points = new int[4];
                points[0] = count + (wayToHeight + 1) * Edge + CubeOffset;
                points[1] = count + (wayToHeight + 1) * Edge + (CubeOffset + 1);
                points[2] = count + (wayToHeight + 1) * (Edge + 1) + (CubeOffset + 1);
                points[3] = count + (wayToHeight + 1) * (Edge + 1) + CubeOffset;
                // The two triangles share the diagonal from the first to the third corner.
                // Reversing the corner order would change which side is visible.
                Triangles.Add(points[0]);
                Triangles.Add(points[1]);
                Triangles.Add(points[2]);
                Triangles.Add(points[2]);
                Triangles.Add(points[3]);
                Triangles.Add(points[0]);
            }
        }
    }

    /// <summary>
    /// 既定のテクスチャ範囲で立体を作成します
    /// </summary>
    protected void AddConeSolid(Vector3 centerPosition, Vector3 centerDirection, Vector3 directionVert_1, float radius, float row, int side, int height, bool arcPartial, float arcPartialBeginAngle, float arcPartialEndAngle, bool useTextureMapping, bool cullingAcceptView, bool reverseCulling)
    {
        // Forwards to AddArc with the default texture range, a begin of zero and a size of one.
        AddArc(centerPosition, centerDirection, directionVert_1, radius, row, side, height, arcPartial, arcPartialBeginAngle, arcPartialEndAngle, useTextureMapping, cullingAcceptView, Vector2.zero, Vector2.one, reverseCulling);
    }

    /// <summary>
    /// 既定のテクスチャ範囲で立体を作成します
    /// </summary>
    protected void AddConeSolidAlt(Vector3 centerPosition, Vector3 centerDirection, Vector3 directionVert_1, float radius, float row, int side, int height, bool arcPartial, float arcPartialBeginAngle, float arcPartialEndAngle, bool useTextureMapping, bool cullingAcceptView, bool reverseCulling)
    {
        // Forwards to AddArc with the same arguments as AddConeSolid.
        AddArc(centerPosition, centerDirection, directionVert_1, radius, row, side, height, arcPartial, arcPartialBeginAngle, arcPartialEndAngle, useTextureMapping, cullingAcceptView, Vector2.zero, Vector2.one, reverseCulling);
    }

    /// <summary>
    /// 既定のテクスチャ範囲で円弧の立体を作成します
    /// </summary>
    protected void AddArcSolid(Vector3 centerPosition, Vector3 centerDirection, Vector3 directionVert_1, float radius, int side, int height, bool arcPartial, float arcPartialBeginAngle, float arcPartialEndAngle, bool useTextureMapping, bool cullingAcceptView, bool reverseCulling)
    {
        // Uses the AddArc overload without row, with the default texture range.
        AddArc(centerPosition, centerDirection, directionVert_1, radius, side, height, arcPartial, arcPartialBeginAngle, arcPartialEndAngle, useTextureMapping, cullingAcceptView, Vector2.zero, Vector2.one, reverseCulling);
    }

    /// <summary>
    /// 既定のテクスチャ範囲で立体を作成します
    /// </summary>
    protected void AddConeSolidB(Vector3 centerPosition, Vector3 centerDirection, Vector3 directionVert_1, float radius, float row, int side, int height, bool arcPartial, float arcPartialBeginAngle, float arcPartialEndAngle, bool useTextureMapping, bool cullingAcceptView, bool reverseCulling)
    {
        // Forwards to AddArc with the same arguments as AddConeSolid.
        AddArc(centerPosition, centerDirection, directionVert_1, radius, row, side, height, arcPartial, arcPartialBeginAngle, arcPartialEndAngle, useTextureMapping, cullingAcceptView, Vector2.zero, Vector2.one, reverseCulling);
    }

    /// <summary>
    /// 中心を基準に長方形の面を作成します
    /// </summary>
    /// <param name="centerPosition">面の中心.</param>
    /// <param name="centerDirection">高さ方向.</param>
    /// <param name="directionVert_1">幅方向.</param>
    /// <param name="width">幅.</param>
    /// <param name="height">高さ.</param>
    /// <param name="fitTextureToSize">True = テクスチャの大きさを面の大きさに合わせる.</param>
    /// <param name="reverseCulling">True = 裏側に描画.</param>
    protected void AddBox(Vector3 centerPosition, Vector3 centerDirection, Vector3 directionVert_1, float width, float height, int widthDivision, int heightDivision, bool useTextureMapping, bool fitTextureToSize, Vector2 textureSliceBegin, Vector2 textureSlicePlace, bool reverseCulling)
    {
        // Example: with centerDirection (0,1,0) and directionVert_1 (1,0,0), the normal is
        // (0,0,-1).
        Vector3 normal = Vector3.Cross(centerDirection, directionVert_1).normalized;
        float halfHeight = height * 0.5f;
        float halfWidth = width * 0.5f;
        // Continuing the example with width 2 and height 4, the corners are (-1,-2,0), (-1,2,0),
        // (1,2,0) and (1,-2,0).
        Vector3 corner0 = centerPosition - directionVert_1 * halfWidth - centerDirection * halfHeight;
        Vector3 corner1 = centerPosition - directionVert_1 * halfWidth + centerDirection * halfHeight;
        Vector3 corner2 = centerPosition + directionVert_1 * halfWidth + centerDirection * halfHeight;
        Vector3 corner3 = centerPosition + directionVert_1 * halfWidth - centerDirection * halfHeight;
        // Fitting to size scales the slice by the face's width and height, so a larger face
        // repeats the texture more.
        if (fitTextureToSize == true)
        {
            textureSlicePlace.x *= width;
            textureSlicePlace.y *= height;
        }
        if (reverseCulling == true)
        {
            // Reversing the corner order and negating the normal puts the face on the opposite
            // side. The early return stops the front face from also being added.
            AddPlanePatch(corner3, corner2, corner1, corner0, -normal, widthDivision, heightDivision, useTextureMapping, textureSliceBegin, textureSlicePlace);
            return;
        }
        AddPlanePatch(corner0, corner1, corner2, corner3, normal, widthDivision, heightDivision, useTextureMapping, textureSliceBegin, textureSlicePlace);
    }

    /// <summary>
    /// 既定のテクスチャ範囲で円弧を回転させた曲面を作成します
    /// </summary>
    protected void AddRevolvedArcDefaultUvs(Vector3 CenterPosition, Vector3 CenterDirection, Vector3 DirectionVert_1, float Radius, int Side, int Height, bool partialArc, float partialArcBeginAngle, float partialArcEndAngle, bool useNormalTextureMapping, float textureMappingOriginVectHeight, float textureMappingEndVectHeightPadding, bool useTextureMapping, bool fitTextureToSize, bool reverseCulling, bool smoothShading)
    {
        // Forwards every argument with the default texture range, a begin of zero and a size of
        // one.
        AddRevolvedArc(CenterPosition, CenterDirection, DirectionVert_1, Radius, Side, Height, partialArc, partialArcBeginAngle, partialArcEndAngle, useNormalTextureMapping, textureMappingOriginVectHeight, textureMappingEndVectHeightPadding, useTextureMapping, fitTextureToSize, Vector2.zero, Vector2.one, reverseCulling, smoothShading);
    }

    /// <summary>
    /// 既定のテクスチャ範囲で角度を指定した立体を作成します
    /// </summary>
    /// <param name="centerPosition">Center position.</param>
    /// <param name="centerDirection">Center direction.</param>
    /// <param name="directionVert_1">Direction vert 1.</param>
    /// <param name="radius">Radius.</param>
    /// <param name="row">Row.</param>
    /// <param name="side">Side.</param>
    /// <param name="arcPartial">部分的に作るかどうか.</param>
    /// <param name="arcPartialBeginAngle">作る角度の始点.</param>
    /// <param name="arcPartialEndAngle">作る角度の終点.</param>
    protected void AddArcWithAngles(Vector3 centerPosition,
        Vector3 centerDirection, 
        Vector3 directionVert_1, 
        float radius, 
        float row, 
        int side,
        int height,
        bool arcPartial,
        float arcPartialBeginAngle, 
        float arcPartialEndAngle,
        bool useNormalTextureMapping,
        bool useTextureMapping, 
        bool cullingAcceptView, 
        bool revereCulling,
        float textureMappingOriginVectHeight=0f,
        float textureMappingEndVectHeightPadding=360f
    )
    {
        // Forwards with the default texture range. The last two values default to 0 and 360 when
        // the caller omits them.
        AddTorusSegmentDegrees(centerPosition, centerDirection, directionVert_1, radius, row, side, height, arcPartial, arcPartialBeginAngle, arcPartialEndAngle, useNormalTextureMapping, useTextureMapping, Vector2.zero, Vector2.one, cullingAcceptView, revereCulling, textureMappingOriginVectHeight, textureMappingEndVectHeightPadding);
    }
}

/// @}
