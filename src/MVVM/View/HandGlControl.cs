/*
 * Draws one hand in an Avalonia OpenGL surface, either as rigid per-link meshes or as a skinned
 * glTF model posed from joint transforms. Joint definitions are queued in _pendingDefs and only
 * loaded into the renderer inside OnOpenGlInit or OnOpenGlRender, where the GL context is current.
 * Each frame reads WorldTransforms and JointDefs. In skinned mode those transforms become bone
 * deltas, the skeleton is evaluated, and the result is translated so its wrist bone lands on the
 * tracked wrist. Deinit disposes the renderer and re-queues the last defs, so a later init
 * rebuilds the same hand.
 */
using System;
using System.Numerics;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Spine.Common.Enums;
using Spine.MVVM.Model.HandVisualization;
using Silk.NET.OpenGL;
using Spine.Service.HandVisualization.Skinning;

namespace Spine.MVVM.View;

public class HandGlControl : OpenGlControlBase
{
    private Silk.NET.OpenGL.GL? _gl;
    private HandMeshRenderer? _renderer;
    /// <summary>
    /// Set from the UI side and consumed (then cleared) by the next GL callback that can reach the
    /// renderer.
    /// </summary>
    private HandJointDef[]? _pendingDefs;
    
    private HandSide _side = HandSide.Left;
    private Spine.Service.HandVisualization.Skinning.SkinnedGltfAsset? _skinAsset;
    private Spine.Service.HandVisualization.Skinning.GltfSkeleton? _skeleton;
    private Spine.Service.HandVisualization.Skinning.GltfHandPose? _pose;
    /// <summary>
    /// Limits the "skin asset not ready" error to one report per skinned load, instead of one per
    /// frame.
    /// </summary>
    private bool _skinUnavailableReported;
    
    /// <summary>
    /// Fallback offset used when the wrist alignment cannot be computed; it centers the bind pose
    /// at the origin.
    /// </summary>
    private Matrix4x4 _skinRecenter = Matrix4x4.Identity;

    // Wrist bone of the skinned asset and wrist node of the joint data, matched by name.
    private int _wristBoneIndex = -1;
    private int _wristNodeIndex = -1;

    /// <summary>
    /// Changing Side does not reload anything; the new side is only used the next time defs are
    /// loaded.
    /// </summary>
    public HandSide Side { get => _side; set => _side = value; }
    private Spine.Common.Enums.HandRenderMode _renderMode = Spine.Common.Enums.HandRenderMode.RigidUrdf;
    public HandRenderMode RenderMode
    {
        get => _renderMode;
        set
        {
            if (_renderMode == value) return;
            _renderMode = value;
            // Switching modes needs an actual GL load path rerun, not just a different transforms
            // array — re-queue the last known defs so the next frame's _pendingDefs
            // check picks this mode's branch.
            if (_gl is not null && JointDefs is not null)
            {
                _pendingDefs = JointDefs;
                RequestNextFrameRendering();
            }
        }
    }

    public Matrix4x4[]? WorldTransforms { get; set; }
    public HandJointDef[]? JointDefs { get; private set; }

    private bool IsSkinned => _renderMode == Spine.Common.Enums.HandRenderMode.SkinnedFbx;

    private string? _glVersionInfo;
    private Action<string>? _glInitializedCallback;
    /// <summary>
    /// The setter replays the stored version string, so a subscriber that arrives after GL init
    /// still receives it.
    /// </summary>
    public Action<string>? GlInitializedCallback
    {
        get => _glInitializedCallback;
        set
        {
            _glInitializedCallback = value;
            if (_glVersionInfo is not null && value is not null)
                value(_glVersionInfo); // initialization already happened before the callback subscribed
        }
    }

    public Action<string>? GlDiagCallback { get; set; }

    /// <summary>
    /// JointDefs keeps the defs for later reloads (mode switch, context rebuild), while
    /// _pendingDefs triggers the actual load on the next frame.
    /// </summary>
    public void LoadMeshes(HandJointDef[] defs)
    {
        JointDefs = defs;
        _pendingDefs = defs;
        RequestNextFrameRendering();
    }

    public void RequestRedraw() => RequestNextFrameRendering();

    public void ApplyOrbitDelta(float dx, float dy)
    {
        if (_renderer is null) return;
        // Input is scaled at 0.006 radians per unit, so a 100-unit drag turns the camera 0.6 rad.
        _renderer.CameraYaw += dx * 0.006f;
        _renderer.CameraPitch += dy * 0.006f;
        // Pitch is clamped to ±0.44π (about ±79°) so the camera cannot reach straight up or down.
        _renderer.CameraPitch = Math.Clamp(_renderer.CameraPitch, -(float)Math.PI * 0.44f, (float)Math.PI * 0.44f);
        RequestNextFrameRendering();
    }

    protected override void OnOpenGlInit(GlInterface gl)
    {
        _gl = Silk.NET.OpenGL.GL.GetApi(proc => gl.GetProcAddress(proc));
        _renderer = new HandMeshRenderer(_gl, msg =>
        {
            // The renderer's "GL version:" message is cached and forwarded; every message also
            // goes to the diagnostic callback.
            if (msg.StartsWith("GL version:"))
            {
                _glVersionInfo = msg;
                _glInitializedCallback?.Invoke(msg);
            }
            GlDiagCallback?.Invoke(msg);
        });
        _renderer.UpAxisZ = true;
        
        // Handles defs that were queued before the context existed.
        if (_pendingDefs is not null)
        {
            LoadIntoRenderer(_pendingDefs);
            _pendingDefs = null;
        }
    }

    private void LoadIntoRenderer(HandJointDef[] defs)
    {
        if (_renderer is null) return;
        if (IsSkinned) { LoadSkinned(defs); return; }
        var asset = new RigidUrdfAsset(defs, _side);
        foreach (var diag in asset.LoadErrors) GlDiagCallback?.Invoke($"[WARN] Mesh load failed({_side}) {diag}");
        // An empty vertex buffer is reported with link counts, but Load still runs, so the
        // renderer ends up with no geometry.
        if (asset.InterleavedVertices.Length == 0)
            GlDiagCallback?.Invoke($"[ERROR] Rigid mesh is empty({_side}): {asset.MeshLinkCount} of {defs.Length} links have a visual, {asset.LoadedLinkCount} loaded successfully — the hand will not render.");
        _renderer.Load(asset);
    }

    private void LoadSkinned(HandJointDef[] defs)
    {
        if (_renderer is null) return;
        // Cleared on each load attempt so a failure after this reload is reported again.
        _skinUnavailableReported = false;
        try
        {
            string sideName = _side == HandSide.Left ? "left" : "right";
            string path = $"avares://Spine/Assets/HandVisualization/gltf/hand_{sideName}.glb";
            using var stream = Avalonia.Platform.AssetLoader.Open(new Uri(path))!;
            _skinAsset = SkinnedGltfAsset.LoadFromStream(stream);
            _skeleton = GltfSkeleton.FromAsset(_skinAsset);
            // Joint names are matched case-insensitively; if two defs share a name, the later
            // NodeIndex wins.
            var jointToNode = new System.Collections.Generic.Dictionary<string, int>(defs.Length, System.StringComparer.OrdinalIgnoreCase);
            foreach (var jd in defs)
            {
                jointToNode[jd.Name] = jd.NodeIndex;
            }
            var retarget = Spine.Service.HandVisualization.Skinning.GltfHandPose.BuildBaseRetargetMap(_side == HandSide.Left ? "left" : "right");
            _pose = new Spine.Service.HandVisualization.Skinning.GltfHandPose(_skinAsset, _skeleton, retarget, jointToNode);
            // Gives -1 when the asset has no "b_wrist" bone, which makes WristAlignRecenter fall
            // back to _skinRecenter.
            _wristBoneIndex = Array.IndexOf(_skinAsset.BoneNames, "b_wrist");
            _wristNodeIndex = jointToNode.TryGetValue(_side == HandSide.Left ? "left_wrist" : "right_wrist", out int wi) ? wi : -1;
            // Recenter the skinned model on the mean of its bind-pose bone positions.
            var bind = _skeleton.BindPoseWorld();
            var center = Vector3.Zero;
            foreach (var b in bind) center += new Vector3(b.M41, b.M42, b.M43);
            center /= bind.Length;
            // For example, bones at (0,0,0) and (2,0,0) give a center of (1,0,0) and a translation
            // of (-1,0,0).
            _skinRecenter = Matrix4x4.CreateTranslation(-center);
            _renderer.Load(_skinAsset);
        }
        catch (Exception ex)
        {
            GlDiagCallback?.Invoke($"[ERROR] Skinned FBX load failed({_side}): {ex.Message}");
            // Nulling all three makes OnOpenGlRender take the not-ready branch and report once.
            _skinAsset = null; _skeleton = null; _pose = null;
        }
    }

    protected override void OnOpenGlRender(GlInterface gl, int fb)
    {
        if (_gl is null) return;
        // Avalonia supplies its own framebuffer id, and drawing must target it rather than the
        // default framebuffer.
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, (uint)fb);
        if (_pendingDefs is not null)
        {
            LoadIntoRenderer(_pendingDefs);
            _pendingDefs = null;
        }
        var transforms = WorldTransforms;
        var defs = JointDefs;
        // Until both transforms and defs exist, the frame is only cleared to dark grey.
        if (_renderer is null || transforms is null || defs is null)
        {
            _gl.ClearColor(0.1f, 0.1f, 0.1f, 1f);
            _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            return;
        }
        // Pixel-based viewport: Bounds are in logical units, so scale them by the render scaling.
        double scale = VisualRoot?.RenderScaling ?? 1.0;
        // For example, 200×150 logical units at scaling 1.5 give a 300×225 pixel viewport;
        // Math.Max keeps each side at least 1 pixel.
        int pixelWidth = Math.Max(1, (int)(Bounds.Width * scale));
        int pixelHeight = Math.Max(1, (int)(Bounds.Height * scale));
        _gl.Viewport(0, 0, (uint)pixelWidth, (uint)pixelHeight);
        var aspect = pixelWidth / (float)pixelHeight;
        try
        {
            if (IsSkinned)
            {
                if (_pose is not null && _skeleton is not null && _skinAsset is not null)
                {
                    // Tracked transforms become per-bone local deltas, and the skeleton turns
                    // those deltas back into world matrices.
                    var deltas = _pose.ComputeLocalDeltas(transforms);
                    var skinWorld = _skeleton.Evaluate(deltas);
                    var align = WristAlignRecenter(skinWorld, transforms);
                    for (int n = 0; n < skinWorld.Length; n++)
                        skinWorld[n] = skinWorld[n] * align;
                    _renderer.Render(skinWorld, aspect);
                }
                else if (!_skinUnavailableReported)
                {
                    _skinUnavailableReported = true;
                    GlDiagCallback?.Invoke($"[ERROR] Skipping render, skin asset not ready({_side}): asset={(_skinAsset is not null ? "ok" : "null")} skeleton={(_skeleton is not null ? "ok" : "null")} pose={(_pose is not null ? "ok" : "null")}");
                }
            }
            else
            {
                _renderer.Render(transforms, aspect);
            }
        }
        catch (Exception ex)
        {
            GlDiagCallback?.Invoke($"[ERROR] Render failed({_side},{_renderMode}): transforms={transforms.Length} defs={defs.Length}: {ex.GetType().Name} {ex.Message}");
        }
    }
    private Matrix4x4 WristAlignRecenter(Matrix4x4[] skinWorld, Matrix4x4[] transforms)
    {
        // Alignment needs both wrist indices to be in range of the current arrays; otherwise the
        // bind-pose recenter is used.
        if (_wristBoneIndex < 0 || _wristBoneIndex >= skinWorld.Length ||
            _wristNodeIndex < 0 || _wristNodeIndex >= transforms.Length)
            return _skinRecenter;
        var wristT = transforms[_wristNodeIndex];
        // A tracked wrist matrix with M44 of zero is treated as having no valid pose.
        if (wristT.M44 == 0f) return _skinRecenter;
        // Translate the skinned model so its wrist bone sits on the tracked wrist position.
        return Matrix4x4.CreateTranslation(wristT.Translation - skinWorld[_wristBoneIndex].Translation);
    }

    protected override void OnOpenGlDeinit(GlInterface gl)
    {
        // GL resources are released while the context is still valid; a later init builds a new
        // renderer and loads the last defs into it.
        _renderer?.Dispose();
        _renderer = null;
        // Re-queueing JointDefs lets OnOpenGlInit reload the hand into the new renderer.
        _pendingDefs = JointDefs;
    }
}
