/*
 * Draws a GPU-skinned mesh with an orbiting camera and overlays a small orientation gizmo. The
 * constructor picks a desktop or ES GLSL header from the GL version string, compiles the mesh and
 * gizmo programs, and builds the gizmo buffers. Load uploads one interleaved vertex buffer and one
 * index buffer and keeps the asset's inverse bind matrices. Each Render call turns the caller's
 * bone world matrices into a palette, uploads camera, light and bone uniforms, draws the mesh,
 * then draws the gizmo in a corner viewport. Every call needs the GL context given to the
 * constructor to be current.
 */
using System;
using System.Numerics;
using Silk.NET.OpenGL;

namespace Spine.Service.HandVisualization.Skinning
{
    /// <summary>
    /// Marked unsafe because buffer fills and uniform uploads pass raw pointers to pinned arrays
    /// and to local matrices.
    /// </summary>
    public sealed unsafe class HandMeshRenderer : IDisposable
    {
        private readonly GL _gl;

        // ── Skinned mesh ───────────────────────────────────────────────────────
        private uint _shader;
        /// <summary>
        /// Set by Load; Render does nothing until a mesh has been loaded.
        /// </summary>
        private bool _meshesLoaded;
        private uint _skinVao, _skinVbo, _skinEbo;
        private int _skinIndexCount;
        /// <summary>
        /// Assigned from the asset in Load and combined with each frame's world matrices; null
        /// until then.
        /// </summary>
        private Matrix4x4[] _inverseBind = null!;
        /// <summary>
        /// Must match MAX_BONES in the vertex shader; palette entries past this count are not
        /// uploaded.
        /// </summary>
        private const int MaxBones = 64;

        /// <summary>
        /// Scene-space camera distance from origin along the forward axis.
        /// </summary>
        private const float CamDistance = 0.4f;
        /// <summary>
        /// Vertical field of view in degrees, converted to radians in Render.
        /// </summary>
        private const float CamFovY = 60f;

        // ── Axis gizmo ─────────────────────────────────────────────────────────
        private uint _axisShader;
        private uint _axisVao, _axisVbo;
        private uint _arrowVao, _arrowVbo;
        private int _arrowVertexCount;
        private uint _labelVao, _labelVbo; // 28 vertices, buffer reused each frame for projected labels

        // Axis-label geometry: "+" and X/Y/Z glyphs as line segments in normalised [-1..1] space.
        private static readonly float[] _segsPlus = { -1, 0, 1, 0,  0, -1, 0, 1 };
        private static readonly float[] _segsX    = { -1, -1,  1,  1,  -1,  1,  1, -1 };
        private static readonly float[] _segsY    = { -1,  1,  0,  0,   1,  1,  0,  0,  0, 0, 0, -1 };
        private static readonly float[] _segsZ    = { -1,  1,  1,  1,   1,  1,  -1, -1, -1, -1, 1, -1 };

        /// <summary>
        /// Side length in pixels of the square corner viewport the gizmo is drawn into.
        /// </summary>
        private const int GizmoSize = 120;
        /// <summary>
        /// Gizmo shader: positions go through a single MVP matrix and each vertex carries its own
        /// colour, so one program serves the shafts, the cones and the NDC labels.
        /// </summary>
        private const string AxisVertBody = @"
layout(location = 0) in vec3 aPos;
layout(location = 1) in vec3 aColor;
uniform mat4 uMVP;
out vec3 vColor;
void main() { vColor = aColor; gl_Position = uMVP * vec4(aPos, 1.0); }";

        private const string AxisFragBody = @"
in vec3 vColor;
out vec4 FragColor;
void main() { FragColor = vec4(vColor, 1.0); }";

        // ── Camera orbit angles (radians). ─────────────────────────────────────
        public float CameraYaw;
        /// <summary>
        /// Pitch in radians, applied about the yaw-rotated right axis; both angles are read on
        /// every Render call, so changes show on the next frame.
        /// </summary>
        public float CameraPitch;

        /// <summary>
        /// True when the scene uses Z as the up axis; selects the camera orientation
        /// used in <see cref="Render"/>.
        /// </summary>
        public bool UpAxisZ;

        // Vertex shader body shared between GLSL 330 core (desktop) and GLSL ES 300.
        private const string VertBody = @"
layout(location = 0) in vec3 aPos;
layout(location = 1) in vec3 aNorm;
layout(location = 2) in vec4 aBoneIdx;
layout(location = 3) in vec4 aWeight;

const int MAX_BONES = 64;
uniform mat4 uBones[MAX_BONES];
uniform mat4 uView;
uniform mat4 uProj;

out vec3 vNorm;
out vec3 vFragPos;

mat4 skinMatrix()
{
    return aWeight.x * uBones[int(aBoneIdx.x)]
         + aWeight.y * uBones[int(aBoneIdx.y)]
         + aWeight.z * uBones[int(aBoneIdx.z)]
         + aWeight.w * uBones[int(aBoneIdx.w)];
}

void main()
{
    mat4 skin  = skinMatrix();
    vec4 world = skin * vec4(aPos, 1.0);
    vFragPos   = world.xyz;
    vNorm      = mat3(transpose(inverse(skin))) * aNorm;
    gl_Position = uProj * uView * world;
}";

        // Fragment shader body shared between GLSL 330 core (desktop) and GLSL ES 300.
        // Two directional lights + ambient.
        private const string FragBody = @"
in vec3 vNorm;
in vec3 vFragPos;

uniform vec3 uLightDir1;
uniform vec3 uLightDir2;
uniform vec3 uViewPos;
uniform vec3 uBaseColor;

out vec4 FragColor;

void main()
{
    vec3 norm     = normalize(vNorm);
    vec3 baseCol  = uBaseColor;

    vec3 ambient  = 0.3 * baseCol;

    float diff1   = max(dot(norm, normalize(-uLightDir1)), 0.0);
    float diff2   = max(dot(norm, normalize(-uLightDir2)), 0.0);

    vec3 result   = ambient
                  + diff1 * baseCol
                  + 0.25 * diff2 * baseCol;

    FragColor = vec4(result, 1.0);
}";

        /// <summary>
        /// The context must be current here because shaders and gizmo buffers are created
        /// immediately. logCallback, if given, receives the detected version and any compile or
        /// link errors.
        /// </summary>
        public HandMeshRenderer(GL gl, System.Action<string>? logCallback = null)
        {
            _gl = gl;
            _log = logCallback;

            // A null version pointer becomes an empty string, which then selects the desktop
            // header.
            string GetStr(StringName n)
            {
                byte* ptr = _gl.GetString(n);
                return ptr is null ? "" : (System.Runtime.InteropServices.Marshal.PtrToStringAnsi((nint)ptr) ?? "");
            }

            string glVersion = GetStr(StringName.Version);
            // Only a version string containing this marker selects the ES header; any other string
            // selects desktop 330 core.
            bool isGLES = glVersion.Contains("OpenGL ES");

            _log?.Invoke("GL version: " + glVersion + " → " + (isGLES ? "GLES 300 es" : "GL 330 core"));

            // ES 3.0 fragment shaders have no default float precision, so the ES header declares
            // one. Either header is prepended to the same shader bodies.
            string header = isGLES
                ? "#version 300 es\nprecision highp float;\n"
                : "#version 330 core\n";

            _shader = CompileShader(header + VertBody, header + FragBody);
            // Axis gizmo reuses the same header (GL 330 core or GLES 300 es).
            InitAxisGizmo(header);

            _gl.Enable(EnableCap.DepthTest);
            _gl.ClearColor(0.1f, 0.1f, 0.1f, 1.0f);
        }

        // ── Load mesh ──────────────────────────────────────────────────────────
        public void Load(IModelAsset asset)
        {
            // Frees the previous mesh's buffers first, so calling Load again replaces the mesh
            // instead of leaking it; the programs and gizmo buffers are left alone.
            DeleteSkinBuffers();
            _inverseBind = asset.InverseBind;

            float[] verts = asset.InterleavedVertices;
            uint[] skinIdx = asset.Indices;

            _skinVao = _gl.GenVertexArray();
            _skinVbo = _gl.GenBuffer();
            _skinEbo = _gl.GenBuffer();

            _gl.BindVertexArray(_skinVao);

            _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _skinVbo);
            fixed (float* v = verts)
                _gl.BufferData(BufferTargetARB.ArrayBuffer,
                    (nuint)(verts.Length * sizeof(float)),
                    v, BufferUsageARB.StaticDraw);

            // Layout: pos(3) + norm(3) + boneIdx(4) + weight(4) = 14 floats = 56 bytes stride
            uint stride = ModelVertex.FloatsPerVertex * sizeof(float); // 56 bytes
            // Slots 0–3 match the layout locations in VertBody. Offsets of 0, 3, 6 and 10 floats
            // are 0, 12, 24 and 40 bytes into each 56-byte vertex. Bone indices are stored as
            // floats and cast to int in the shader.
            _gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, (void*)(0 * sizeof(float)));
            _gl.EnableVertexAttribArray(0);
            _gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, stride, (void*)(3 * sizeof(float)));
            _gl.EnableVertexAttribArray(1);
            _gl.VertexAttribPointer(2, 4, VertexAttribPointerType.Float, false, stride, (void*)(6 * sizeof(float)));
            _gl.EnableVertexAttribArray(2);
            _gl.VertexAttribPointer(3, 4, VertexAttribPointerType.Float, false, stride, (void*)(10 * sizeof(float)));
            _gl.EnableVertexAttribArray(3);

            // Binding the element buffer while the VAO is bound records it in the VAO, so Render
            // only binds the VAO before DrawElements.
            _gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, _skinEbo);
            fixed (uint* i = skinIdx)
                _gl.BufferData(BufferTargetARB.ElementArrayBuffer,
                    (nuint)(skinIdx.Length * sizeof(uint)),
                    i, BufferUsageARB.StaticDraw);

            // Unbinding the VAO here keeps later buffer binds from changing this mesh's recorded
            // state.
            _gl.BindVertexArray(0);

            // DrawElements is driven by the index count, not the vertex count; for example, 3000
            // indices draw 1000 triangles.
            _skinIndexCount = skinIdx.Length;
            _meshesLoaded = true;
            _log?.Invoke($"Load: {verts.Length/ModelVertex.FloatsPerVertex} verts, {skinIdx.Length/3} tris, bones={_inverseBind.Length}");
        }

        /// <summary>
        /// Each handle is zeroed after deletion, so the Load-then-Dispose sequence never deletes
        /// the same object twice.
        /// </summary>
        private void DeleteSkinBuffers()
        {
            if (_skinVao != 0) { _gl.DeleteVertexArray(_skinVao); _skinVao = 0; }
            if (_skinVbo != 0) { _gl.DeleteBuffer(_skinVbo); _skinVbo = 0; }
            if (_skinEbo != 0) { _gl.DeleteBuffer(_skinEbo); _skinEbo = 0; }
            _skinIndexCount = 0;
        }

        // ── Render ─────────────────────────────────────────────────────────────
        private int _renderCallCount = 0;
        private readonly System.Action<string>? _log;

        /// <summary>
        /// world holds one model-space matrix per bone, for example the output of
        /// GltfSkeleton.Evaluate. aspect is viewport width over height and scales only the
        /// projection's x axis.
        /// </summary>
        public void Render(Matrix4x4[] world, float aspect)
        {
            // With no mesh loaded, nothing is cleared or drawn, and that includes the gizmo.
            if (!_meshesLoaded || _inverseBind == null) return;

            // Combine world poses with the inverse bind matrices into the skinning palette.
            Matrix4x4[] palette = BonePalette.FromWorld(world, _inverseBind);

            _renderCallCount++;

            // Culling is off so both sides of the surface show. Blending and scissor are off so
            // the mesh draws opaque over the whole viewport; RenderAxisGizmo enables scissor only
            // for its corner.
            _gl.Enable(EnableCap.DepthTest);
            _gl.Disable(EnableCap.CullFace);
            _gl.Disable(EnableCap.Blend);
            _gl.Disable(EnableCap.ScissorTest);
            // Reset write masks in case an earlier pass left them disabled.
            _gl.ColorMask(true, true, true, true);
            _gl.DepthMask(true);
            _gl.ClearColor(0.1f, 0.1f, 0.1f, 1.0f);
            _gl.Clear((uint)(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit));

            _gl.UseProgram(_shader);

            // Camera orbit. Defaults (yaw = pitch = 0) give a fixed camera.
            float fovY = CamFovY * (MathF.PI / 180f);
            float dist = CamDistance;

            // Eye direction, up axis and pitch axis depend on the scene's up-axis convention.
            System.Numerics.Vector3 viewDir, camUp, camRight;
            // For Z-up scenes the camera sits on +X with Z up; otherwise it sits on +Y with X up.
            // Example: Z-up with yaw = pitch = 0 gives eye = (0.4, 0, 0).
            if (UpAxisZ)
            {
                viewDir  = System.Numerics.Vector3.UnitX;
                camUp    = System.Numerics.Vector3.UnitZ;
                camRight = System.Numerics.Vector3.UnitY;
            }
            else
            {
                viewDir  = System.Numerics.Vector3.UnitY;
                camUp    = System.Numerics.Vector3.UnitX;
                camRight = System.Numerics.Vector3.UnitZ;
            }

            // Orbit camera around the target at the origin. Yaw rotates around camUp, pitch
            // rotates around the pitch axis that yaw produced.
            var orbitYaw   = System.Numerics.Quaternion.CreateFromAxisAngle(camUp, CameraYaw);
            // The right axis is turned by yaw first, so pitch tilts the camera over the target
            // instead of rolling it.
            var orbitRight = System.Numerics.Vector3.Transform(camRight, orbitYaw);
            var orbitPitch = System.Numerics.Quaternion.CreateFromAxisAngle(orbitRight, CameraPitch);
            // Concatenate(a, b) applies a and then b, so the eye is yawed around camUp and then
            // pitched around the rotated right axis.
            var orbitRot   = System.Numerics.Quaternion.Concatenate(orbitYaw, orbitPitch);

            System.Numerics.Vector3 target = System.Numerics.Vector3.Zero;
            // The eye stays on a sphere of radius CamDistance around the origin. The up vector
            // turns with it, so it stays perpendicular to the view direction given to
            // CreateLookAt.
            System.Numerics.Vector3 eye    = System.Numerics.Vector3.Transform(
                viewDir * dist, orbitRot);
            System.Numerics.Vector3 upAfterOrbit = System.Numerics.Vector3.Transform(
                camUp, orbitRot);

            var view = System.Numerics.Matrix4x4.CreateLookAt(eye, target, upAfterOrbit);
            // Near 0.01 and far 1.0 bracket the 0.4 camera distance, leaving about 0.39 units in
            // front of the origin and 0.6 behind it.
            var proj = CreateGLPerspective(fovY, aspect, 0.01f, 1.0f);

            SetMat4("uView", view);
            SetMat4("uProj", proj);
            SetVec3("uViewPos", eye);

            // Derive lighting directions from the view ray so shading stays consistent
            // as the camera orbits.
            var viewRay = System.Numerics.Vector3.Normalize(target - eye);
            // The cross product is zero only if up lies along the view ray; the fallback keeps
            // Normalize from dividing by zero.
            var rightDir = System.Numerics.Vector3.Cross(viewRay, upAfterOrbit);
            rightDir = (rightDir.LengthSquared() > 1e-8f
                ? System.Numerics.Vector3.Normalize(rightDir)
                : camRight);
            // The shader lights with the negated direction, so light 1 shines from the camera and
            // surfaces facing the viewer get full diffuse. Light 2 is tilted from the view ray by
            // 0.35 along up and 0.25 along right, and the shader weights it 0.25.
            System.Numerics.Vector3 lightDir1 = viewRay;
            System.Numerics.Vector3 lightDir2 = System.Numerics.Vector3.Normalize(
                viewRay + 0.35f * upAfterOrbit + 0.25f * rightDir);

            SetVec3("uLightDir1", lightDir1);
            SetVec3("uLightDir2", lightDir2);
            SetVec3("uBaseColor", new System.Numerics.Vector3(0.85f, 0.85f, 0.85f));

            // Must come after UseProgram, since uniform calls write to the program in use.
            UploadBonePalette(palette);

            // A zero VAO or zero index count skips only the mesh draw; the gizmo still renders.
            if (_skinVao != 0 && _skinIndexCount > 0)
            {
                _gl.BindVertexArray(_skinVao);
                _gl.DrawElements(PrimitiveType.Triangles, (uint)_skinIndexCount, DrawElementsType.UnsignedInt, (void*)0);
            }

            _gl.BindVertexArray(0);

            // Axis gizmo ──────────────────────────────────────────────────────
            // Small reference frame in the bottom-right corner of the viewport:
            // RGB lines for +X/+Y/+Z, 3D arrow heads and NDC-projected text labels.
            RenderAxisGizmo(view);
        }

        /// <summary>
        /// Flattens up to MaxBones matrices into one float array and uploads them in a single call
        /// to the uBones array. For example, a 70-entry palette uploads only entries 0–63.
        /// </summary>
        private void UploadBonePalette(Matrix4x4[] palette)
        {
            int count = Math.Min(palette.Length, MaxBones);
            if (count <= 0) return;
            int loc = _gl.GetUniformLocation(_shader, "uBones");
            // A location of -1 means the program has no active uBones uniform; nothing is uploaded
            // then.
            if (loc < 0) return;
            var flat = new float[count * 16];
            for (int i = 0; i < count; i++)
            {
                var m = palette[i];
                int o = i * 16;
                // System.Numerics row-vector layout M11..M44 maps directly to GL column-major
                // with transpose=false — do NOT transpose here or bones smear.
                flat[o + 0] = m.M11;  flat[o + 1] = m.M12;  flat[o + 2] = m.M13;  flat[o + 3] = m.M14;
                flat[o + 4] = m.M21;  flat[o + 5] = m.M22;  flat[o + 6] = m.M23;  flat[o + 7] = m.M24;
                flat[o + 8] = m.M31;  flat[o + 9] = m.M32;  flat[o + 10] = m.M33; flat[o + 11] = m.M34;
                flat[o + 12] = m.M41; flat[o + 13] = m.M42; flat[o + 14] = m.M43; flat[o + 15] = m.M44;
            }
            fixed (float* ptr = flat)
                _gl.UniformMatrix4(loc, (uint)count, false, ptr);
        }

        // ── Axis gizmo setup ───────────────────────────────────────────────────
        private void InitAxisGizmo(string glslHeader)
        {
            // Built once in the constructor with the same GLSL header as the mesh program; these
            // objects live until Dispose.
            _axisShader = CompileShader(glslHeader + AxisVertBody, glslHeader + AxisFragBody);

            // ── Arrow lines: origin → (0.65, 0, 0 / 0, 0.65, 0 / 0, 0, 0.65) ──
            // Each vertex: pos(3) + color(3) = 6 floats, stride = 24 bytes.
            float[] axisVerts =
            {
                0f,    0f,    0f,    1f, 0f, 0f, // X origin red
                0.65f, 0f,    0f,    1f, 0f, 0f, // X tip red
                0f,    0f,    0f,    0f, 1f, 0f, // Y origin green
                0f,    0.65f, 0f,    0f, 1f, 0f, // Y tip green
                0f,    0f,    0f,    0f, 0f, 1f, // Z origin blue
                0f,    0f,    0.65f, 0f, 0f, 1f, // Z tip blue
            };

            // Six vertices, two per shaft, drawn as GL_LINES.
            _axisVao = _gl.GenVertexArray();
            _axisVbo = _gl.GenBuffer();

            _gl.BindVertexArray(_axisVao);
            _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _axisVbo);
            fixed (float* p = axisVerts)
                _gl.BufferData(BufferTargetARB.ArrayBuffer,
                    (nuint)(axisVerts.Length * sizeof(float)),
                    p, BufferUsageARB.StaticDraw);

            uint axisStride = 6 * sizeof(float); // 24 bytes
            _gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, axisStride, (void*)0);
            _gl.EnableVertexAttribArray(0);
            _gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, axisStride, (void*)(3 * sizeof(float)));
            _gl.EnableVertexAttribArray(1);
            _gl.BindVertexArray(0);

            // ── Arrow heads: 3D cone at the tip of each shaft ──
            //   +X → RED, +Y → GREEN, +Z → BLUE
            float[] arrowVerts = BuildArrowVerts(0.65f, 0.87f, 0.1f, 8);
            // Each vertex is 6 floats. With n = 8 that gives 3 axes × 8 triangles × 3 vertices =
            // 72 vertices.
            _arrowVertexCount = arrowVerts.Length / 6;
            _arrowVao = _gl.GenVertexArray();
            _arrowVbo = _gl.GenBuffer();
            _gl.BindVertexArray(_arrowVao);
            _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _arrowVbo);
            fixed (float* p = arrowVerts)
                _gl.BufferData(BufferTargetARB.ArrayBuffer,
                    (nuint)(arrowVerts.Length * sizeof(float)),
                    p, BufferUsageARB.StaticDraw);
            {
                uint arrowStride = 6 * sizeof(float);
                _gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, arrowStride, (void*)0);
                _gl.EnableVertexAttribArray(0);
                _gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, arrowStride, (void*)(3 * sizeof(float)));
                _gl.EnableVertexAttribArray(1);
                _gl.BindVertexArray(0);
            }

            // ── Axis labels: dynamic buffer, projected CPU-side each frame. 28 vertices.
            _labelVao = _gl.GenVertexArray();
            _labelVbo = _gl.GenBuffer();
            _gl.BindVertexArray(_labelVao);
            _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _labelVbo);
            // Storage for 28 vertices is allocated once, with no data. RenderAxisGizmo overwrites
            // it with BufferSubData each frame, so the label vertex count must stay 28.
            _gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(28 * 6 * sizeof(float)), null, BufferUsageARB.DynamicDraw);
            {
                uint lStride = 6 * sizeof(float);
                _gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, lStride, (void*)0);
                _gl.EnableVertexAttribArray(0);
                _gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, lStride, (void*)(3 * sizeof(float)));
                _gl.EnableVertexAttribArray(1);
                _gl.BindVertexArray(0);
            }
        }

        /// <summary>
        /// Build cone triangles at the tip of each axis shaft: +X red, +Y green, +Z blue.
        /// </summary>
        private static float[] BuildArrowVerts(float shaft, float tip, float r, int n)
        {
            // Capacity is n segments × 3 vertices × 3 axes × 6 floats, exactly the final size.
            var v = new System.Collections.Generic.List<float>(n * 3 * 3 * 6);
            const float two_pi = (float)(2 * System.Math.PI);

            // +X, RED
            for (int i = 0; i < n; i++)
            {
                // Each segment is one triangle from the apex at tip to two adjacent points on a
                // ring of radius r at the shaft end, and the cone base is left open. With n = 8,
                // adjacent ring points are 45° apart.
                float a0 = two_pi * i / n, a1 = two_pi * (i + 1) / n;
                v.Add(tip); v.Add(0); v.Add(0);          v.Add(1f); v.Add(0f); v.Add(0f);
                v.Add(shaft); v.Add(r * MathF.Cos(a0)); v.Add(r * MathF.Sin(a0)); v.Add(1f); v.Add(0f); v.Add(0f);
                v.Add(shaft); v.Add(r * MathF.Cos(a1)); v.Add(r * MathF.Sin(a1)); v.Add(1f); v.Add(0f); v.Add(0f);
            }

            // +Y, GREEN
            for (int i = 0; i < n; i++)
            {
                float a0 = two_pi * i / n, a1 = two_pi * (i + 1) / n;
                v.Add(0); v.Add(tip); v.Add(0);           v.Add(0f); v.Add(1f); v.Add(0f);
                v.Add(r * MathF.Cos(a0)); v.Add(shaft); v.Add(r * MathF.Sin(a0)); v.Add(0f); v.Add(1f); v.Add(0f);
                v.Add(r * MathF.Cos(a1)); v.Add(shaft); v.Add(r * MathF.Sin(a1)); v.Add(0f); v.Add(1f); v.Add(0f);
            }

            // +Z, BLUE
            for (int i = 0; i < n; i++)
            {
                float a0 = two_pi * i / n, a1 = two_pi * (i + 1) / n;
                v.Add(0); v.Add(0); v.Add(tip);           v.Add(0f); v.Add(0f); v.Add(1f);
                v.Add(r * MathF.Cos(a0)); v.Add(r * MathF.Sin(a0)); v.Add(shaft); v.Add(0f); v.Add(0f); v.Add(1f);
                v.Add(r * MathF.Cos(a1)); v.Add(r * MathF.Sin(a1)); v.Add(shaft); v.Add(0f); v.Add(0f); v.Add(1f);
            }

            return v.ToArray();
        }

        /// <summary>
        /// Build VBO verts from projected NDC anchors. 28 vertices = X·Y·Z letters + X·Y·Z plus signs.
        /// Behind-camera points produce off-screen geometry without re-allocating the buffer.
        /// </summary>
        private static float[] BuildLabelVerts(Vector2[] ndc, bool[] vis)
        {
            // Each plus sign has 2 segments (4 vertices per axis, 12 in all), and the X, Y and Z
            // glyphs have 2, 3 and 3 segments (16 vertices), giving 28.
            const int vertCount = 28;
            float[] buf = new float[vertCount * 6];
            int idx = 0;
            float[][] letters = { _segsX, _segsY, _segsZ };
            for (int i = 0; i < 3; i++)
            {
                // Hidden anchors move to (-10, -10), far outside the [-1, 1] clip range, so their
                // glyphs are clipped while the buffer size stays fixed.
                float ax = vis[i] ? ndc[i].X : -10f;
                float ay = vis[i] ? ndc[i].Y : -10f;
                float cr = i == 0 ? 1f : 0f, cg = i == 1 ? 1f : 0f, cb = i == 2 ? 1f : 0f;
                // The plus sign sits left of the anchor and the letter right of it. With ax = 0,
                // the plus spans x from -0.157 to -0.041 and the letter from -0.013 to 0.157, in
                // the gizmo viewport's NDC.
                idx = AppendChar(buf, idx, _segsPlus, ax - 0.085f - 0.014f, ay, 0.058f, 0.075f, cr, cg, cb);
                idx = AppendChar(buf, idx, letters[i],  ax + 0.058f + 0.014f, ay, 0.085f, 0.110f, cr, cg, cb);
            }
            return buf;
        }

        /// <summary>
        /// Each group of four segment values is two endpoints in unit space. They are scaled by
        /// half-width hw and half-height hh around (cx, cy) and written as a two-vertex line at z =
        /// 0. Returns the next free float index.
        /// </summary>
        private static int AppendChar(float[] buf, int idx, float[] segs,
                                      float cx, float cy, float hw, float hh,
                                      float r, float g, float b)
        {
            for (int i = 0; i < segs.Length; i += 4)
            {
                buf[idx++] = cx + segs[i]     * hw; buf[idx++] = cy + segs[i + 1] * hh; buf[idx++] = 0f;
                buf[idx++] = r; buf[idx++] = g; buf[idx++] = b;
                buf[idx++] = cx + segs[i + 2] * hw; buf[idx++] = cy + segs[i + 3] * hh; buf[idx++] = 0f;
                buf[idx++] = r; buf[idx++] = g; buf[idx++] = b;
            }
            return idx;
        }

        private void RenderAxisGizmo(System.Numerics.Matrix4x4 view)
        {
            // Reads the current viewport so it can be restored after the gizmo pass.
            Span<int> vp = stackalloc int[4];
            GLOverloads.GetInteger(_gl, GetPName.Viewport, vp);
            int vpX = vp[0], vpY = vp[1], vpW = vp[2], vpH = vp[3];

            // Uses the bottom-right square: with a 1280-wide viewport, the gizmo covers x
            // 1160–1279 and y 0–119. The scissor limits the depth clear to that square, so the
            // mesh's depth elsewhere is kept.
            _gl.Viewport(vpW - GizmoSize, 0, GizmoSize, GizmoSize);
            _gl.Enable(EnableCap.ScissorTest);
            _gl.Scissor(vpW - GizmoSize, 0, GizmoSize, GizmoSize);
            _gl.Clear(ClearBufferMask.DepthBufferBit);

            // Keeps the view's rotation but replaces its translation, which places the gizmo
            // origin 2.5 units in front of the camera. The gizmo therefore turns with the camera
            // but never moves or scales with the eye position.
            var viewNoTrans = view;
            viewNoTrans.M41 = 0f; viewNoTrans.M42 = 0f; viewNoTrans.M43 = -2.5f;
            // A 60° field of view with aspect 1 matches the square viewport; near 0.1 and far 10
            // contain the unit-sized axes at distance 2.5.
            var gizmoProj = CreateGLPerspective(MathF.PI / 3f, 1f, 0.1f, 10f);
            // Row-vector order applies view first, then projection; the result is uploaded
            // untransposed, like the mesh matrices.
            var gizmoMVP  = viewNoTrans * gizmoProj;

            // Axis colours: RGB = +X / +Y / +Z.
            _gl.UseProgram(_axisShader);
            int mvpLoc = _gl.GetUniformLocation(_axisShader, "uMVP");
            // Points at the first field of a local struct whose 16 floats lie contiguously in
            // M11..M44 order.
            float* mvpPtr = &gizmoMVP.M11;
            _gl.UniformMatrix4(mvpLoc, 1, false, mvpPtr);

            _gl.Enable(EnableCap.DepthTest);
            _gl.BindVertexArray(_axisVao);   // shafts: tips at 0.65 along each axis
            _gl.DrawArrays(PrimitiveType.Lines, 0, 6);

            _gl.BindVertexArray(_arrowVao);
            _gl.DrawArrays(PrimitiveType.Triangles, 0, (uint)_arrowVertexCount);
            _gl.BindVertexArray(0);

            // Project letter anchors (just past the cones) to NDC → upload as a screen-aligned VBO.
            var ndc = new Vector2[3];
            var vis = new bool[3];
            // Anchors lie at 1.15 along each axis, just past the cone tips at 0.87.
            Vector3[] anchors = { new Vector3(1.15f, 0, 0), new Vector3(0, 1.15f, 0), new Vector3(0, 0, 1.15f) };
            for (int i = 0; i < 3; i++)
            {
                var v = Vector4.Transform(new Vector4(anchors[i], 1f), gizmoMVP);
                // A clip w of zero or less puts the anchor at or behind the eye plane, where
                // dividing by w gives no usable screen position.
                vis[i] = v.W > 0f;
                if (vis[i]) ndc[i] = new Vector2(v.X / v.W, v.Y / v.W);
            }
            float[] labelBuf = BuildLabelVerts(ndc, vis);
            _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _labelVbo);
            fixed (float* lp = labelBuf)
                _gl.BufferSubData(BufferTargetARB.ArrayBuffer, (IntPtr)0, (nuint)(labelBuf.Length * sizeof(float)), lp);
            _gl.BindBuffer(BufferTargetARB.ArrayBuffer, 0);

            // Identity MVP → NDC pass-through, drawn last with depth-test off so text sits on top.
            var identityMVP = System.Numerics.Matrix4x4.Identity;
            // The label vertices are already in NDC, so an identity MVP passes them through
            // unchanged. Depth testing is then off, so the labels draw over the shafts and cones.
            float* idMvpPtr = &identityMVP.M11;
            _gl.UniformMatrix4(mvpLoc, 1, false, idMvpPtr);
            _gl.Disable(EnableCap.DepthTest);
            _gl.BindVertexArray(_labelVao);
            _gl.DrawArrays(PrimitiveType.Lines, 0, 28);
            _gl.BindVertexArray(0);

            // Restores what the next Render expects: no scissor, depth test on and the full
            // original viewport.
            _gl.Disable(EnableCap.ScissorTest);
            _gl.Enable(EnableCap.DepthTest);
            _gl.Viewport(vpX, vpY, (uint)vpW, (uint)vpH);
        }

        /// <summary>
        /// Builds a right-handed perspective matrix that maps view depth -near..-far to NDC z
        /// -1..1, as OpenGL expects; Matrix4x4.CreatePerspectiveFieldOfView maps to 0..1 instead.
        /// Example: fovY = 60° gives f = 1 / tan 30° ≈ 1.732, and aspect 2 gives an x scale of
        /// about 0.866.
        /// </summary>
        private static System.Numerics.Matrix4x4 CreateGLPerspective(
            float fovY, float aspect, float near, float far)
        {
            float f = 1f / MathF.Tan(fovY / 2f);
            float nf = 1f / (near - far);
            return new System.Numerics.Matrix4x4(
                f / aspect, 0, 0, 0,
                0, f, 0, 0,
                0, 0, (far + near) * nf, -1,
                0, 0, 2f * far * near * nf, 0);
        }

        /// <summary>
        /// Looks up the uniform by name on every call; a name the program lacks is skipped without
        /// any log message.
        /// </summary>
        private unsafe void SetMat4(string name, System.Numerics.Matrix4x4 mat)
        {
            int loc = _gl.GetUniformLocation(_shader, name);
            if (loc < 0) return;
            float* ptr = &mat.M11;
            _gl.UniformMatrix4(loc, 1, false, ptr);
        }

        private void SetVec3(string name, System.Numerics.Vector3 v)
        {
            int loc = _gl.GetUniformLocation(_shader, name);
            if (loc >= 0) _gl.Uniform3(loc, v.X, v.Y, v.Z);
        }

        // ── Shader helpers ─────────────────────────────────────────────────────
        private uint CompileShader(string vertSrc, string fragSrc)
        {
            // Compile and link errors are logged through the callback, not thrown, and the program
            // handle is returned either way.
            uint vert = _gl.CreateShader(ShaderType.VertexShader);
            _gl.ShaderSource(vert, vertSrc);
            _gl.CompileShader(vert);
            CheckShader(vert, "vertex");

            uint frag = _gl.CreateShader(ShaderType.FragmentShader);
            _gl.ShaderSource(frag, fragSrc);
            _gl.CompileShader(frag);
            CheckShader(frag, "fragment");

            uint prog = _gl.CreateProgram();
            _gl.AttachShader(prog, vert);
            _gl.AttachShader(prog, frag);
            _gl.LinkProgram(prog);
            CheckProgram(prog);

            // Deleted shaders stay alive while attached, and the linked program remains usable
            // after they are freed.
            _gl.DeleteShader(vert);
            _gl.DeleteShader(frag);
            return prog;
        }

        private void CheckShader(uint shader, string label)
        {
            _gl.GetShader(shader, ShaderParameterName.CompileStatus, out int ok);
            if (ok == 0) _log?.Invoke($"[ERROR] {label} shader compilation failed: {_gl.GetShaderInfoLog(shader)}");
        }

        private void CheckProgram(uint prog)
        {
            _gl.GetProgram(prog, ProgramPropertyARB.LinkStatus, out int ok);
            if (ok == 0) _log?.Invoke($"[ERROR] Program link failed: {_gl.GetProgramInfoLog(prog)}");
        }

        /// <summary>
        /// Needs the same GL context current. Handles that were never created are zero and skipped.
        /// </summary>
        public void Dispose()
        {
            DeleteSkinBuffers();
            if (_shader != 0) _gl.DeleteProgram(_shader);
            if (_axisVao != 0) _gl.DeleteVertexArray(_axisVao);
            if (_axisVbo != 0) _gl.DeleteBuffer(_axisVbo);
            if (_arrowVao != 0) _gl.DeleteVertexArray(_arrowVao);
            if (_arrowVbo != 0) _gl.DeleteBuffer(_arrowVbo);
            if (_labelVao != 0) _gl.DeleteVertexArray(_labelVao);
            if (_labelVbo != 0) _gl.DeleteBuffer(_labelVbo);
            if (_axisShader != 0) _gl.DeleteProgram(_axisShader);
        }
    }
}
