/*
 * Builds a finite-difference plate model of a foundation slab, solves it on the GPU for pile
 * reactions, and reads solver settings from the UI. TryBuildGrid finds the slab outline,
 * rasterizes it onto a grid whose step grows until the node count fits maxGpuNodes, crops the grid
 * to its active cells, and collects the point loads and pile nodes. SolveReactions spreads those
 * loads and the piles onto the grid nodes and runs the compute kernel for a fixed number of
 * ping-pong iterations. It then turns the displacement field into per-pile reactions that it can
 * rescale and writes back into the Pile objects. UpdateParameters must run before a solve, because
 * it overwrites the cell size, iteration count and stiffness values that both stages read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
public partial class PileRaftSolver : MonoBehaviour{
  /// <summary>
  /// Returns false after logging a failure; every out value is given a default first, so callers
  /// can read them on any return. On success the mask is nx*ny, row-major, and origin is the world
  /// XZ position of node (0,0).
  /// </summary>
  bool TryBuildGrid(out Vector2 origin,out int nx,out int ny,out float step,
           out uint[] mask,out float thickness,out List<(Vector2 pos,float
           value)> pointLoads,out List<Pile> piles,out int pileStep){
    origin=default;
    nx=ny=0;
    step=cellSize;
    mask=null;
    thickness=0;
    pointLoads=null;
    piles=null;
    pileStep=0;
    BaseLevel=0f;
    // Fails before any scene search when no compute shader is assigned.
    if(plateShader==null){
      LogFailure(Localization.StringTable.bva());
      return false;
    }
    float foundThickness;
    if(!TryFindLargestSlab(out OutlinePoints,out DefaultBaseLevel,out foundThickness)){
      LogFailure(Localization.StringTable.bvb());
      return false;
    }
    // A found thickness of zero or less falls back to the serialized slabThickness.
    thickness=foundThickness>0?foundThickness:slabThickness;
    SlabBottomLevel=DefaultBaseLevel-thickness;
    PlateBounds=BoundsFromPoints(OutlinePoints,DefaultBaseLevel);
    LogSummary(string.Format(Localization.StringTable.bvc(),OutlinePoints.Count,PlateBounds.size.x,
        PlateBounds.size.z,DefaultBaseLevel,thickness));
    // The step is floored at 0.01 so a zero or negative cellSize cannot produce a division by zero
    // or an unbounded grid.
    step=Mathf.Max(0.01f,cellSize);
    Vector2 gridMin=new Vector2(PlateBounds.min.x,PlateBounds.min.z);
    int attempt=0;
    int fullNx,fullNy,minX,maxX,minY,maxY;
    uint[]fullMask;
    // Coarsens the grid until the cropped node count fits maxGpuNodes, allowing up to nine
    // attempts because the check runs after the increment.
    do{
      attempt++;
      // One node is added per axis so both bounds edges get nodes, and each axis keeps at least 8
      // nodes.
      fullNx=Mathf.Max(8,Mathf.CeilToInt(PlateBounds.size.x/step)+1);
      fullNy=Mathf.Max(8,Mathf.CeilToInt(PlateBounds.size.z/step)+1);
      // minX..maxY come back as the index bounds of the active cells and are used below to crop
      // the full raster.
      fullMask=RasterizePolygonGrid(OutlinePoints,gridMin,fullNx,fullNy,step,out minX,out maxX,out minY,out maxY);
      int activeCells=System.Linq.Enumerable.Count(fullMask,cell=>cell!=0);
      ActiveNodeCount=activeCells;
      LogSummary(string.Format(Localization.StringTable.bvd(),attempt,fullNx,fullNy,step,activeCells,fullNx*fullNy,minX,maxX,minY,maxY));
      if(activeCells==0){
        LogFailure(Localization.StringTable.bve());
        return false;
      }
      // Only the bounding box of active cells counts toward the GPU limit, not the full raster.
      nx=Math.Max(1,maxX-minX+1);
      ny=Math.Max(1,maxY-minY+1);
      long nodeCount=(long)nx*(long)ny;
      if(nodeCount<=maxGpuNodes) break;
      // The factor is the square root of the overshoot, rounded up, and never less than 2. For
      // example, 1,000,000 nodes against a limit of 100,000 gives sqrt(10)=3.16, ceiling 4, so the
      // step is multiplied by 4.
      float newStep=step*Mathf.Max(2f,Mathf.Ceil(Mathf.Sqrt(nodeCount/
              (float)maxGpuNodes)));
      LogSolverWarning(string.Format(Localization.StringTable.bvf(),nodeCount,maxGpuNodes,step,newStep));
      step=newStep;
    }while(attempt<=8);
    // Reached only when all attempts ran out and the grid is still too large.
    if((long)nx*(long)ny>maxGpuNodes){
      LogFailure(Localization.StringTable.bvg());
      return false;
    }
    // Copies each row of the crop box out of the full raster. Source row minY+row starts at column
    // minX, so the cropped grid keeps the same cell layout.
    mask=new uint[nx*ny];
    for(int row=0;row<ny;row++){
      int src=(minY+row)*fullNx+minX;
      int dst=row*nx;
      Array.Copy(fullMask,src,mask,dst,nx);
    }
    // Shifts the origin by the cropped-away cells, so cropped index (i,j) keeps its world
    // position.
    origin=new Vector2(gridMin.x+minX*step,gridMin.y+minY*step);
    List<LineLoad>columnLoads=CollectPilesFromScene();
    List<LineLoad>wallLoads=enableWallLoads?CollectWallLoads():new List<LineLoad>();
    List<LineLoad>allLoads=new List<LineLoad>(columnLoads.Count+wallLoads.Count);
    allLoads.AddRange(columnLoads);
    allLoads.AddRange(wallLoads);
    pointLoads=BuildPylonLoadPoints(allLoads);
    // Logs the counts before and after BinLoads with mergeEps, along with the total load sum.
    if(mergeCoincidentLoads){int countBefore=
      pointLoads.Count;
      pointLoads=BinLoads(pointLoads,mergeEps);
      LogSummary(string.Format(Localization.StringTable.bvh(),countBefore,pointLoads.Count,
          System.Linq.Enumerable.Sum(pointLoads,(
          ValueTuple<Vector2,float>load)=>load.Item2)));
    }
    LogSummary(string.Format(Localization.StringTable.bvi(),columnLoads.Count,wallLoads.Count,
        pointLoads.Count,System.Linq.Enumerable.Sum(
        pointLoads,(ValueTuple<Vector2,float>load)=>load
        .Item2)));
    // Piles are generated on the cropped mask; pileStep is reported in cells and also in metres
    // (pileStep*step).
    piles=GeneratePileNodes(mask,origin,nx,ny,step,out pileStep,out int rejected,out bool aligned);
    LogSummary(string.Format(Localization.StringTable.bvj(),piles.Count,pileStep,pileStep*step,rejected,aligned?
        Localization.StringTable.bvl():Localization.StringTable.bvk()));
    return true;
  }
  /// <summary>
  /// Values that IsFiniteNumber rejects become 0; all others are clamped to [0.1, 3], so 5 becomes
  /// 3 and 0.02 becomes 0.1.
  /// </summary>
  static float ClampSettlement(float value){
    if(!IsFiniteNumber(value)) return 0f;
    return Mathf.Clamp(value,0.1f,3f);
  }
  /// <summary>
  /// Reads an object's name, or its first child's name if it has children, as underscore-separated
  /// fields. Field 1 is the level in mm, field 2 the height in mm (its sign is dropped), and later
  /// fields are x,y pairs in mm. For example, nine fields ending in 0_0_1000_0_1000_1000 give the
  /// points (0,0), (1,0) and (1,1) in metres. Level and height are still written when the method
  /// returns false because there are fewer than three points.
  /// </summary>
  bool TryParsePileName(GameObject obj,out List<Vector2>outline,out float level,
           out float height){
    outline=null;
    level=-9999;
    height=26f;
    var go=obj.transform;
    var nm=(go.childCount>0?go.GetChild(0):go).name
           .Split('_');
    // Seven fields are the minimum for a name with both values and at least two coordinate pairs;
    // the three-point check below still applies.
    if(nm.Length<7) return false;
    if(!TryParseLocalizedFloat(nm[1],out float levelMm)) return false;
    if(!TryParseLocalizedFloat(nm[2],out float heightMm)) return false;
    level=levelMm/1000.0f;
    height=Mathf.Abs(heightMm)/1000.0f;
    List<Vector2>points=new List<Vector2>();
    // Reading stops at the first pair that fails to parse, keeping the points read before it; a
    // trailing unpaired field is ignored.
    for(int idx=3;idx+1<nm.Length;idx+=2){
      if(!TryParseLocalizedFloat(nm[idx],out float px)) break;
      if(!TryParseLocalizedFloat(nm[idx+1],out float py)) break;
      points.Add(new Vector2(px/1000.0f,py/1000.0f));
    }
    if(points.Count<3) return false;
    outline=points;
    return true;
  }
  /// <summary>
  /// Returns reactions keyed by pile index 0..piles.Count-1. It also writes grid indices,
  /// interpolation fractions, displacements and reactions into each Pile, and fills diag and the UI
  /// sum fields.
  /// </summary>
  Dictionary<int,float>SolveReactions(Vector2 origin,int nx,int ny,float step,
                           uint[]mask,List<(Vector2 pos,float
                           value)>loads,List<Pile>piles,float thickness,
                           out Diag diag
                           ){
    int count=nx*ny;
    float cellArea=step*step;
    var disp=new float[count];
    var dispNext=new float[count];
    var loadDensity=new float[count];
    var pileLoads=new float[count];
    var active=new int[count];
    // The kernel receives the mask as ints (1 for active, 0 for inactive), so any nonzero mask
    // value counts as active.
    for(int idx=0;idx<count;idx++)
      active[idx]=mask[idx]!=0?1:0;
    int placedLoads,outsideLoads,invalidLoads,snappedLoads;
    // Load densities are added into loadDensity. Loads rejected as invalid or outside add nothing,
    // so they drop out of sumLoads below.
    DistributeLoads(loads,origin,step,nx,ny,active,cellArea,loadDensity,out placedLoads,out outsideLoads,out invalidLoads,out snappedLoads);
    if(verbose)
      LogSummary(string.Format(Localization.StringTable.bvm(),placedLoads,outsideLoads,invalidLoads,snappedLoads));
    int placed,fallback;
    placed=0;
    fallback=0;
    for(int pi=0;pi<piles.Count;pi++){
      Pile pile=piles[pi];
      // Each pile's Width is spread bilinearly over the four surrounding nodes, renormalized over
      // the active ones. For example, gx=2.25 and gy=3.5 give weights .375/.125/.375/.125; if node
      // (3,4) is inactive, the sum .875 rescales them to about .429/.143/.429/0.
      float gx=(pile.Origin.x-origin.x)/step;
      float gy=(pile.Origin.y-origin.y)/step;
      int ix0=Mathf.Clamp(Mathf.FloorToInt(gx),0,nx-1);
      int iy0=Mathf.Clamp(Mathf.FloorToInt(gy),0,ny-1);
      // On the last row or column, ix1 equals ix0, so two weights land on the same node and the
      // total is kept.
      int ix1=Mathf.Min(ix0+1,nx-1);
      int iy1=Mathf.Min(iy0+1,ny-1);
      float tx=SafeClamp01(gx-ix0);
      float ty=SafeClamp01(gy-iy0);
      float w00=(1-tx)*(1-ty);
      float w10=tx*(1-ty);
      float w01=(1-tx)*ty;
      float w11=tx*ty;
      float m00=active[iy0*nx+ix0]!=0?1.0f:0;
      float m10=active[iy0*nx+ix1]!=0?1.0f:0;
      float m01=active[iy1*nx+ix0]!=0?1.0f:0;
      float m11=active[iy1*nx+ix1]!=0?1.0f:0;
      float weightSum=w00*m00+w10*m10+w01*m01+w11*m11;
      // When no corner is active, the full Width goes to the first active node in a 3x3 scan
      // starting at offset (-1,-1), not necessarily the nearest. If none is found, the pile adds
      // nothing and is counted neither as placed nor as fallback.
      if(weightSum<1e-6f){
        bool found=false;
        for(int oy=-1;oy<=1&&!found;oy++)
         for(int ox=-1;ox<=1&&!found;ox++){
          int cellX=Mathf.Clamp(ix0+ox,0,nx-1);
          int cellY=Mathf.Clamp(iy0+oy,0,ny-1);
          if(active[cellY*nx+cellX]!=0){
            pileLoads[cellY*nx+cellX]+=pile.Width;
            found=true;
            fallback++;
          }
        }
      }else{
        w00=w00*m00/weightSum; w10=w10*m10/weightSum;
        w01=w01*m01/weightSum; w11=w11*m11/weightSum;
        pileLoads[iy0*nx+ix0]+=pile.Width*w00;
        pileLoads[iy0*nx+ix1]+=pile.Width*w10;
        pileLoads[iy1*nx+ix0]+=pile.Width*w01;
        pileLoads[iy1*nx+ix1]+=pile.Width*w11;
        placed++;
      }
      // The cell indices and fractions are stored in Rows, Columns, Spacing and Offset; the debug
      // dump below reads them back.
      piles[pi].Rows=ix0;
      piles[pi].Columns=iy0;
      piles[pi].Spacing=tx;
      piles[pi].Offset=ty;
    }
    if(verbose)
      LogSummary(string.Format(Localization.StringTable.bvn(),placed,fallback,System.Linq
          .Enumerable.Count(pileLoads,value=>value>0.0f)));
    // The load total is the density times the cell area, which recovers the placed load values.
    float sumLoads=0;
    float sumLoadsAbs=0;
    for(int row=0;row<ny;row++)
     for(int col=0;col<nx;col++){
      float cellLoad=loadDensity[row*nx+col]*cellArea;
      sumLoads+=cellLoad;
      sumLoadsAbs+=Mathf.Abs(cellLoad);
    }
    // Plate rigidity is either given directly or taken as E*t^3/(12(1-nu^2)). For example, E=3e6,
    // t=0.5 and nu=0.2 give 375000/11.52, about 32552.
    float rigidity=useDirectD?plateRigidityD:
             E_ton_per_m2*thickness*thickness*thickness/(12.0f*(1-nu*nu));
    // The stencil weights the kernel receives are these fixed multiples of rigidity/step^4.
    float invStep4=1.0f/(step*step*step*step);
    float coefCenter=6.0f*rigidity*invStep4;
    float coefFar=1.0f*rigidity*invStep4;
    float coefNear=-2.0f*rigidity*invStep4;
    float coefDiag=2.0f*rigidity*invStep4;
    // All five buffers hold one element per grid node; the displacement buffers start at zero.
    var bufDisp=new ComputeBuffer(count,sizeof(float));
    var bufDispNext=new ComputeBuffer(count,sizeof(float));
    var bufLoads=new ComputeBuffer(count,sizeof(float));
    var bufPiles=new ComputeBuffer(count,sizeof(float));
    var bufMask=new ComputeBuffer(count,sizeof(int));
    bufDisp.SetData(disp);
    bufDispNext.SetData(dispNext);
    bufLoads.SetData(loadDensity);
    bufPiles.SetData(pileLoads);
    bufMask.SetData(active);
    int kernel=plateShader.FindKernel(Localization.StringTable.bvo());
    plateShader.SetInt(Localization.StringTable.bvp(),nx);
    plateShader.SetInt(Localization.StringTable.bvq(),ny);
    plateShader.SetFloat(Localization.StringTable.bvr(),coefCenter);
    plateShader.SetFloat(Localization.StringTable.bvs(),coefFar);
    plateShader.SetFloat(Localization.StringTable.bvt(),coefNear);
    plateShader.SetFloat(Localization.StringTable.bvu(),coefDiag);
    plateShader.SetFloat(Localization.StringTable.bvv(),Mathf.Clamp01(relax));
    plateShader.SetFloat(Localization.StringTable.bvw(),Mathf.Max(0.001f,wClamp));
    plateShader.SetInt(Localization.StringTable.bvx(),boundary==Boundary.Simply
                   ?0:1);
    plateShader.SetInt(Localization.StringTable.bvy(),(int)freeEdgeScheme);
    plateShader.SetBuffer(kernel,Localization.StringTable.bvz(),bufDisp);
    plateShader.SetBuffer(kernel,Localization.StringTable.bwa(),bufDispNext);
    plateShader.SetBuffer(kernel,Localization.StringTable.bwb(),bufLoads);
    plateShader.SetBuffer(kernel,Localization.StringTable.bwc(),bufPiles);
    plateShader.SetBuffer(kernel,Localization.StringTable.bwd(),bufMask);
    // Thread groups cover the grid in 8x8 tiles, rounded up, so a 20x9 grid dispatches 3x2 groups.
    int groupsX=Mathf.Max(1,Mathf.CeilToInt(nx/8.0f));
    int groupsY=Mathf.Max(1,Mathf.CeilToInt(ny/8.0f));
    int dumps=0;
    int totalIterations=Mathf.Max(0,iterations);
    int batchSize=Mathf.Max(1,maxIterationsPerBatch);
    int done=0;
    // Runs the iterations in chunks of maxIterationsPerBatch. With zero iterations nothing is
    // dispatched and the displacements read back stay zero.
    while(done<totalIterations){
      int batch=Mathf.Min(batchSize,totalIterations-done);
      for(int b=0;b<batch;b++){
        int iteration=done+b;
        // Each dispatch writes bufDispNext from bufDisp. The handles are then swapped and rebound,
        // so the next pass reads the newest result.
        plateShader.Dispatch(kernel,groupsX,groupsY,1);
        var swap=bufDisp;
        bufDisp=bufDispNext;
        bufDispNext=swap;
        plateShader.SetBuffer(kernel,Localization.StringTable.bwe(),bufDisp);
        plateShader.SetBuffer(kernel,Localization.StringTable.bwf(),bufDispNext);
        // Every debugStepEvery iterations the displacement is read back and its range logged;
        // debugMaxDumps of zero or less means no cap.
        if(debugStepEvery>0&&(iteration+1)%debugStepEvery==0){
          if(debugMaxDumps<=0||dumps<debugMaxDumps){
            bufDisp.GetData(disp);
            float stepMin=System.Linq.Enumerable.Min(disp);
            float stepMax=System.Linq.Enumerable.Max(disp);
            Debug.Log(string.Format(Localization.StringTable
                      .bwg(),iteration+1,stepMin,stepMax));
            dumps++;
          }
        }
      }
      done+=batch;
    }
    // The final displacement is copied to the CPU before the GPU buffers are released.
    bufDisp.GetData(disp);
    bufDisp.Dispose();
    bufDispNext.Dispose();
    bufLoads.Dispose();
    bufPiles.Dispose();
    bufMask.Dispose();
    float wMin=System.Linq.Enumerable.Min(disp);
    float wMax=System.Linq.Enumerable.Max(disp);
    var reactions=new Dictionary<int,float>(piles.Count);
    float sumReactions=0;
    float sumReactionsAbs=0;
    float pileWMin=float.PositiveInfinity, pileWMax=float.NegativeInfinity;
    for(int pi=0;pi<piles.Count;pi++){
      // pileW is stored in Thickness and Height gets the reaction, whose sign can be flipped by
      // reactionsCompressionNegative.
      float reaction=InterpolateGridValue(pi,piles[pi],disp,nx,ny,origin,step,out float pileW);
      piles[pi].Thickness=pileW;
      if(pileW<pileWMin) pileWMin=pileW;
      if(pileW>pileWMax) pileWMax=pileW;
      if(reactionsCompressionNegative) reaction=-reaction;
      reactions[pi]=reaction;
      piles[pi].Height=reaction;
      sumReactions+=reaction;
      sumReactionsAbs+=Mathf.Abs(reaction);
      if(pi==debugPileId){
        Debug.Log(string.Format(Localization.StringTable.bwh(),pi,reaction,piles[pi]
                  .Rows,piles[pi].Columns,piles[pi].Spacing,piles[pi].Offset));
        if(debugDumpBnearPiles){
          List<string>rows=new List<string>();
          // Prints the 3x3 block of nodal loads around the debug pile, with the top row first and
          // out-of-grid cells shown by a placeholder.
          for(int gy=piles[pi].Columns+1;gy>=piles[pi].Columns-1;gy--){
            List<string>cells=new List<string>();
            for(int gx=piles[pi].Rows-1;gx<=piles[pi].Rows+1;gx++){
              if(gx<0||gx>=nx||gy<0||gy>=ny)
                cells.Add(Localization.StringTable.bwi());
              else cells.Add((loadDensity[gy*nx+gx]*cellArea)
                     .ToString(Localization.StringTable.bwj(),System.Globalization.CultureInfo.InvariantCulture));
            }
            rows.Add(string.Join(Localization.StringTable.bwk(),cells));
          }
          Debug.Log(Localization.StringTable.bwl()+string.Join(Localization.StringTable.bwm()
                    ,rows));
        }
      }
    }
    // With no piles the min and max stay infinite, so the scaled range is reported as 0.
    if(float.IsInfinity(pileWMin) || float.IsInfinity(pileWMax)){
      MinScaledReaction=0;
      MaxScaledReaction=0;
    }else{
      MinScaledReaction=pileWMin*1000f;
      MaxScaledReaction=pileWMax*1000f;
    }
    // Scales every reaction so that the absolute reactions sum to the absolute loads. For example,
    // loads of 1200 and reactions of 1000 give a factor of 1.2. It is skipped when either sum is
    // near zero.
    if(normalizeReactionsToLoads && sumReactionsAbs>1e-6f
       && sumLoadsAbs>1e-6f){
      float factor=sumLoadsAbs/sumReactionsAbs;
      sumReactions=0;
      sumReactionsAbs=0;
      // Iterates over a copy of the keys so the dictionary can be written inside the loop.
      foreach(int key in new List<int>(reactions.Keys)){
        float scaled=reactions[key]*factor;
        reactions[key]=scaled;
        sumReactions+=scaled;
        sumReactionsAbs+=Mathf.Abs(scaled);
      }
      for(int pi=0;pi<piles.Count;pi++)
        piles[pi].Height=reactions[pi];
    }
    // The difference is the equilibrium residual after any normalization; a signed mismatch can
    // remain even after the absolute sums are matched.
    float difference=sumReactions-sumLoads;
    Debug.Log(string.Format(Localization.StringTable.bwn(),sumLoads,sumLoadsAbs,sumReactions,sumReactionsAbs,difference));
    if(SumN!=null)
      SumN.text=sumLoads.ToString(Localization.StringTable.bwo(),System.Globalization.CultureInfo.InvariantCulture);
    if(SumR!=null)
      SumR.text=sumReactions.ToString(Localization.StringTable.bwp(),System.Globalization.CultureInfo.InvariantCulture);
    if(Diff!=null)
      Diff.text=difference.ToString(Localization.StringTable.bwq(),System.Globalization.CultureInfo.InvariantCulture);
    diag=new Diag(){
      D=rigidity,iters=iterations,sumB=sumLoads,sumR=sumReactions,
      sumBabs=sumLoadsAbs,sumRabs=sumReactionsAbs,minW=wMin,maxW=wMax
    };
    return reactions;
  }
  /// <summary>
  /// Same as DistributeLoads except that positions left of or below the origin (gx&lt;0 or gy&lt;0)
  /// count as outside instead of being tolerated down to -1.
  /// </summary>
  void DistributeLoadsTolerant(List<(Vector2 pos,float value)>loads,Vector2 origin,
           float step,int nx,int ny,int[]active,float cellArea,float[]target,
           out int placed,out int outside,out int invalid,out int snapped){
    placed=outside=invalid=snapped=0;
    if(loads==null||loads.Count==0) return;
    // Contributions are gathered per node index first and then added to target, so values already
    // in target are kept.
    var accum=new Dictionary<int,float>(loads.Count*4);
    foreach(var load in loads){
      if(!float.IsFinite(load.pos.x) ||
         !float.IsFinite(load.pos.y) ||
         !float.IsFinite(load.value)){invalid++;continue;}
      float gx=(load.pos.x-origin.x)/step;
      float gy=(load.pos.y-origin.y)/step;
      // Points up to exactly nx or ny are accepted and clamped onto the last row or column.
      if(gx<0f||gy<0f||gx>nx||gy>ny){outside++;continue;}
      int ix0=Mathf.Clamp(Mathf.FloorToInt(gx),0,nx-1);
      int iy0=Mathf.Clamp(Mathf.FloorToInt(gy),0,ny-1);
      int ix1=Mathf.Min(ix0+1,nx-1);
      int iy1=Mathf.Min(iy0+1,ny-1);
      float tx=Mathf.Clamp01(gx-ix0);
      float ty=Mathf.Clamp01(gy-iy0);
      float w00=(1-tx)*(1-ty);
      float w10=tx*(1-ty);
      float w01=(1-tx)*ty;
      float w11=tx*ty;
      float m00=active[iy0*nx+ix0]!=0?1f:0f;
      float m10=active[iy0*nx+ix1]!=0?1f:0f;
      float m01=active[iy1*nx+ix0]!=0?1f:0f;
      float m11=active[iy1*nx+ix1]!=0?1f:0f;
      float weightSum=w00*m00+w10*m10+w01*m01+w11*m11;
      if(weightSum<1e-6f){
        int bestX=-1,bestY=-1;
        float bestDist=float.PositiveInfinity;
        float px=origin.x+gx*step;
        float py=origin.y+gy*step;
        for(int cy=Mathf.Max(0,iy0-3);
            cy<=Mathf.Min(ny-1,iy0+3);cy++)
          for(int cx=Mathf.Max(0,ix0-3);
              cx<=Mathf.Min(nx-1,ix0+3);cx++){
            if(active[cy*nx+cx]==0) continue;
            float cellX=origin.x+cx*step;
            float cellY=origin.y+cy*step;
            float dist=(cellX-px)*(cellX-px)+
                     (cellY-py)*(cellY-py);
            if(dist<bestDist){ bestDist=dist;bestX=cx;bestY=cy; }
          }
        if(bestX>=0){
          int idx=bestY*nx+bestX;
          float share=load.value/cellArea;
          if(!accum.TryAdd(idx,share))
            accum[idx]+=share;
          placed++; snapped++;
        }else outside++;
        continue;
      }
      w00=w00*m00/weightSum; w10=w10*m10/weightSum;
      w01=w01*m01/weightSum; w11=w11*m11/weightSum;
      float density=load.value/cellArea;
      int i00=iy0*nx+ix0, i10=iy0*nx+ix1;
      int i01=iy1*nx+ix0, i11=iy1*nx+ix1;
      if(!accum.TryAdd(i00,density*w00)) accum[i00]+=density*w00;
      if(!accum.TryAdd(i10,density*w10)) accum[i10]+=density*w10;
      if(!accum.TryAdd(i01,density*w01)) accum[i01]+=density*w01;
      if(!accum.TryAdd(i11,density*w11)) accum[i11]+=density*w11;
      placed++;
    }
    foreach(var kvp in accum) target[kvp.Key]+=kvp.Value;
  }
  static void ReportError(string message){
    Debug.LogError(Localization.StringTable.bwr()+message);
  }
  /// <summary>
  /// Converts each point load to a density (value/cellArea) and spreads it bilinearly over the
  /// active corner nodes. Loads with no active corner snap to the nearest active node within a 7x7
  /// window, compared by squared distance to node positions, with ties going to the first found. If
  /// the window has no active node, the load is counted as outside.
  /// </summary>
  void DistributeLoads(List<(Vector2 pos,float value)>loads,Vector2 origin,
           float step,int nx,int ny,int[]active,float cellArea,float[]target,
           out int placed,out int outside,out int invalid,out int snapped){
    placed=outside=invalid=snapped=0;
    if(loads==null||loads.Count==0) return;
    var accum=new Dictionary<int,float>(loads.Count*4);
    foreach(var load in loads){
      if(!float.IsFinite(load.pos.x) ||
         !float.IsFinite(load.pos.y) ||
         !float.IsFinite(load.value)){invalid++;continue;}
      float gx=(load.pos.x-origin.x)/step;
      float gy=(load.pos.y-origin.y)/step;
      // Up to one step outside the low edge is accepted. For gx=-0.5 the floor clamps to column 0
      // and tx clamps to 0, so the whole weight goes to column 0.
      if(gx<-1||gy<-1||gx>nx||gy>ny){outside++;continue;}
      int ix0=Mathf.Clamp(Mathf.FloorToInt(gx),0,nx-1);
      int iy0=Mathf.Clamp(Mathf.FloorToInt(gy),0,ny-1);
      int ix1=Mathf.Min(ix0+1,nx-1);
      int iy1=Mathf.Min(iy0+1,ny-1);
      float tx=Mathf.Clamp01(gx-ix0);
      float ty=Mathf.Clamp01(gy-iy0);
      float w00=(1-tx)*(1-ty);
      float w10=tx*(1-ty);
      float w01=(1-tx)*ty;
      float w11=tx*ty;
      float m00=active[iy0*nx+ix0]!=0?1:0;
      float m10=active[iy0*nx+ix1]!=0?1:0;
      float m01=active[iy1*nx+ix0]!=0?1:0;
      float m11=active[iy1*nx+ix1]!=0?1:0;
      float weightSum=w00*m00+w10*m10+w01*m01+w11*m11;
      if(weightSum<1e-6f){
        int bestX=-1,bestY=-1;
        float bestDist=float.PositiveInfinity;
        float px=origin.x+gx*step, py=origin.y+gy*step;
        for(int cy=Mathf.Max(0,iy0-3);
            cy<=Mathf.Min(ny-1,iy0+3);cy++)
         for(int cx=Mathf.Max(0,ix0-3);
             cx<=Mathf.Min(nx-1,ix0+3);cx++){
          if(active[cy*nx+cx]==0) continue;
          float cellX=origin.x+cx*step, cellY=origin.y+cy*step;
          float dist=(cellX-px)*(cellX-px)+(cellY-py)*(cellY-py);
          if(dist<bestDist){bestDist=dist;bestX=cx;bestY=cy;}
        }
        if(bestX>=0){
          int idx=bestY*nx+bestX;
          float share=load.value/cellArea;
          if(!accum.TryAdd(idx,share)) accum[idx]+=share;
          placed++; snapped++;
        }else outside++;
        continue;
      }
      // Each weight is divided by the active-weight sum so the spread load still totals
      // value/cellArea.
      w00=w00*m00/weightSum; w10=w10*m10/weightSum;
      w01=w01*m01/weightSum; w11=w11*m11/weightSum;
      float density=load.value/cellArea;
      int i00=iy0*nx+ix0, i10=iy0*nx+ix1;
      int i01=iy1*nx+ix0, i11=iy1*nx+ix1;
      if(!accum.TryAdd(i00,density*w00)) accum[i00]+=density*w00;
      if(!accum.TryAdd(i10,density*w10)) accum[i10]+=density*w10;
      if(!accum.TryAdd(i01,density*w01)) accum[i01]+=density*w01;
      if(!accum.TryAdd(i11,density*w11)) accum[i11]+=density*w11;
      placed++;
    }
    foreach(var kvp in accum) target[kvp.Key]+=kvp.Value;
  }
  /// <summary>
  /// Even-odd ray test along +x: each edge that straddles the point's y and crosses to its right
  /// flips the result. An empty polygon returns false.
  /// </summary>
  static bool IsPointInPolygon2(Vector2 point,List<Vector2>polygon){
    bool inside=false;
    int count=polygon.Count;
    int cur=0, prev=count-1;
    while(cur<count){
      Vector2 p=polygon[cur], q=polygon[prev];
      // Points exactly on a vertex's y are assigned to one side by the strict > tests, so a shared
      // vertex is not counted twice.
      if(((p.y>point.y)!=(q.y>point.y)) &&
         (point.x < (q.x-p.x)*(point.y-p.y)/(q.y-p.y+1e-12f)+
                 p.x)) inside=!inside;
      prev=cur++;
    }
    return inside;
  }
  /// <summary>
  /// Full pipeline: clear old piles, read the UI, build the model, solve, log the equilibrium, then
  /// rebuild the pile visuals, settlement markers, optional cells and stats. It stops silently
  /// after the build step fails, because that step logs its own error.
  /// </summary>
  [ContextMenu("RUN")]
  public void RUN(){
    ClearSmartPile();
    UpdateParameters();
    Vector2 origin;
    int nx,ny;
    float step;
    uint[]mask;
    float thickness;
    List<(Vector2 pos,float value)>loads;
    List<Pile>piles;
    int pileStep;
    if(!TryBuildPlateModel(out origin,out nx,out ny,out step,out mask,out thickness,out loads
            ,out piles,out pileStep)) return;
    var reactions=SolvePlateReactions(origin,nx,ny,step,mask,loads,piles,thickness,out Diag diag);
    // PileLevel receives the rigidity value diag.D.
    PileLevel=diag.D;
    Debug.Log(string.Format(Localization.StringTable.bws(),diag.D,diag.iters,diag
      .sumB,diag.sumBabs)+string.Format(Localization.StringTable.bwt(),diag
      .sumR,diag.sumRabs,diag.sumR-diag.sumB));
    RebuildPileVisuals(piles,reactions,Localization.StringTable.bwu(),true);
    RebuildSettlementMarkers(piles,Localization.StringTable.bwu(),true);
    // Cell boxes are drawn centred half a box height above the slab top plus yOffset.
    if(drawCells)
      BuildCellsFromGrid(mask,origin,nx,ny,step,DefaultBaseLevel+yOffset+0.5f*cellBoxHeight);
    UpdateReactionStats(reactions);
  }
  static void LogFailure(string message){
    Debug.LogError(Localization.StringTable.bwv()+message);
  }
  /// <summary>
  /// Null text parses as empty and fails. Commas become dots before an invariant parse, so "1,5"
  /// reads as 1.5.
  /// </summary>
  private static bool TryParseField(string text,out float value){
    return float.TryParse((text??string.Empty).Trim().Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out value);
  }
  /// <summary>
  /// Each panel writes its own set of parameters. If both panels are active, the foundation block
  /// runs second and its values win; if neither is active, nothing changes. Fields that fail to
  /// parse keep their previous values.
  /// </summary>
  public void UpdateParameters()
  {
    if (SvaiPanel.activeInHierarchy)
    {

      optIterations = (int)SliderNumIter.value;
      optRemovePercent = (int)SliderMaxProcDelete.value;
      // The slider value is divided by 10 to give the pile grid step.
      pileGridStep = SliderShagSvay.value / 10;
      iterations = (int)SliderIteration.value;
      pileDiameter = TryParseField(DiamPile.text, out float diamVal) ? diamVal / 1000 : pileDiameter;
      cellSize = TryParseField(FEMsize.options[FEMsize.value].text, out float cellVal) ? cellVal / 1000 : cellSize;
      relax = (float)SliderRelax.value;
      wClamp = (float)SliderWclay.value;

      E_ton_per_m2 = TryParseField(Ebetona.text, out float eVal) ? eVal : E_ton_per_m2;
      defaultPileQmax = TryParseField(RdSvai.text, out float qVal) ? qVal : defaultPileQmax;
      defaultPileSettlement = TryParseField(OsadkaSvai.text, out float sVal) ? sVal / 1000 : defaultPileSettlement;
      settlementMarkerDiameter = pileDiameter;
    }
    if (FondationPanel.activeInHierarchy)
    {
      optIterations = 1;
      optRemovePercent = 0;
      // The step and the pile diameter are both twice the selected cell size in metres, so a 250
      // mm option gives 0.5.
      pileGridStep = TryParseField(FEMsizeFondation.options[FEMsizeFondation.value].text, out float stepVal) ? stepVal / 1000 * 2 : pileGridStep;
      iterations = (int)SliderIteration.value;
      pileDiameter = TryParseField(FEMsizeFondation.options[FEMsizeFondation.value].text, out float diamVal) ? diamVal / 1000 * 2 : pileDiameter;
      cellSize = TryParseField(FEMsizeFondation.options[FEMsizeFondation.value].text, out float cellVal) ? cellVal / 1000 : cellSize;
      relax = SliderRelax.value;
      wClamp = SliderWclay.value;
      E_ton_per_m2 = TryParseField(Ebetona.text, out float eVal) ? eVal : E_ton_per_m2;
      // Uses the pileGridStep just set above, so with k=2000 and a step of 0.5 this gives
      // 2000*0.25=500.
      defaultPileQmax = TryParseField(Vincler.text, out float kVal) ? kVal * pileGridStep * pileGridStep : defaultPileQmax;
      defaultPileSettlement = 1.0f;
      settlementMarkerDiameter = pileDiameter;
    }
  }
}
