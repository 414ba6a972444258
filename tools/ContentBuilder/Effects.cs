// Writes the two effects as MGFX v10 OpenGL blobs (GLSL source inside, compiled by MonoGame at the first draw), and the
// InfluenceGridTexture images. Conventions MonoGame relies on: the constant buffer is the uniform array vs_uniforms_vec4, one vec4
// register per parameter; attributes are matched by (usage, index); samplers are set to their texture unit at link time;
// posFixup flips y when drawing into a render target.
static class Effects
{
    const byte Position = 0, Color = 1, TextureCoordinate = 2; // VertexElementUsage

    record Shader(bool Vertex, string Code, (string Name, byte Usage, byte Index)[] Attributes, (string Name, int Param, bool Point)[] Samplers);

    const string Header = """
        #ifdef GL_ES
        precision highp float;
        precision mediump int;
        #endif

        """;

    // Virtual pixels to clip space, with MonoGame's render-target flip.
    const string VertexHeader = Header + """
        uniform vec4 posFixup;
        vec4 toClip(vec2 p, vec2 viewport)
        {
            vec4 o = vec4(p / viewport * vec2(2.0, -2.0) + vec2(-1.0, 1.0), 0.0, 1.0);
            o.y = o.y * posFixup.y;
            o.xy += posFixup.zw * o.ww;
            return o;
        }

        """;

    // Each pass clamps its quad to the clip rect (x, y, w, h) in the vertex shader and shifts the interpolated values to match,
    // so nothing outside the clip is rasterised.
    const string LineVS = VertexHeader + """
        uniform vec4 vs_uniforms_vec4[2];
        attribute vec4 vs_v0; // corner of the line's bounding rect
        attribute vec4 vs_v1; // xy: offset from the rect's centre, z: length + 2, w: thickness + 1
        attribute vec4 vs_v2; // x: angle in radians
        attribute vec4 vs_v3; // clip rect
        attribute vec4 vs_v4; // colour
        varying vec4 v_shape;
        varying float v_angle;
        varying vec4 v_color;
        void main()
        {
            vec2 p = clamp(vs_v0.xy, vs_v3.xy, vs_v3.xy + vs_v3.zw);
            v_shape = vec4(vs_v1.xy + p - vs_v0.xy, vs_v1.zw);
            v_angle = vs_v2.x;
            v_color = vs_v4;
            gl_Position = toClip(p, vs_uniforms_vec4[0].xy);
        }
        """;

    // Rotates the offset into the line's frame; a 1 px ramp at the ends and sides antialiases it.
    const string LinePS = Header + """
        varying vec4 v_shape;
        varying float v_angle;
        varying vec4 v_color;
        void main()
        {
            float c = cos(v_angle);
            float s = sin(v_angle);
            vec2 r = vec2(c * v_shape.x + s * v_shape.y, c * v_shape.y - s * v_shape.x);
            float coverage = clamp(v_shape.z * 0.5 - abs(r.x), 0.0, 1.0) * clamp(v_shape.w * 0.5 - abs(r.y), 0.0, 1.0);
            gl_FragColor = vec4(v_color.rgb * v_color.a, v_color.a) * coverage;
        }
        """;

    const string RectVS = VertexHeader + """
        uniform vec4 vs_uniforms_vec4[2];
        attribute vec4 vs_v0; // pixel corner
        attribute vec4 vs_v1; // xy: offset from the centre, z: radius, w: border thickness
        attribute vec4 vs_v2; // half size + 0.5
        attribute vec4 vs_v3; // clip rect
        attribute vec4 vs_v4; // fill
        attribute vec4 vs_v5; // outer line colour
        attribute vec4 vs_v6; // inner line colour
        varying vec4 v_shape;
        varying vec2 v_half;
        varying vec4 v_fill;
        varying vec4 v_outer;
        varying vec4 v_inner;
        void main()
        {
            vec2 p = clamp(vs_v0.xy, vs_v3.xy, vs_v3.xy + vs_v3.zw);
            v_shape = vec4(vs_v1.xy + p - vs_v0.xy, vs_v1.zw);
            v_half = vs_v2.xy - 0.5;
            v_fill = vs_v4;
            v_outer = vs_v5;
            v_inner = vs_v6;
            gl_Position = toClip(p, vs_uniforms_vec4[0].xy);
        }
        """;

    // Signed distance d to the rounded box (negative inside): fill inside -thickness, border from the inner colour at -thickness
    // to the outer colour at the edge, 1 px antialiased edge. A negative radius (BorderRect) means its absolute value.
    const string RectPS = Header + """
        varying vec4 v_shape;
        varying vec2 v_half;
        varying vec4 v_fill;
        varying vec4 v_outer;
        varying vec4 v_inner;
        void main()
        {
            float r = min(abs(v_shape.z), min(v_half.x, v_half.y));
            vec2 q = abs(v_shape.xy) - v_half + r;
            float d = length(max(q, 0.0)) + min(max(q.x, q.y), 0.0) - r;
            float t = v_shape.w;
            vec4 fill = vec4(v_fill.rgb * v_fill.a, v_fill.a);
            vec4 outer = vec4(v_outer.rgb * v_outer.a, v_outer.a);
            vec4 inner = vec4(v_inner.rgb * v_inner.a, v_inner.a);
            vec4 border = mix(outer, inner, clamp(-d / max(t, 0.0001), 0.0, 1.0));
            vec4 color = mix(border, fill, clamp(0.5 - d - t, 0.0, 1.0));
            gl_FragColor = color * clamp(0.5 - d, 0.0, 1.0);
        }
        """;

    // Source x >= 65536 marks a flipped (transposed) sprite; negative source sizes mirror it. The colour is premultiplied and
    // arrives as 0..255 (its usage is TextureCoordinate, which MonoGame doesn't normalise).
    const string SpriteVS = VertexHeader + """
        uniform vec4 vs_uniforms_vec4[2];
        attribute vec4 vs_v0; // source rect in texels
        attribute vec4 vs_v1; // dest rect
        attribute vec4 vs_v2; // clip rect
        attribute vec4 vs_v3; // colour
        attribute vec4 vs_v4; // corner, (0,0) to (1,1)
        varying vec2 v_uv;
        varying vec4 v_color;
        void main()
        {
            vec4 src = vs_v0;
            vec2 p = clamp(vs_v1.xy + vs_v4.xy * vs_v1.zw, vs_v2.xy, vs_v2.xy + vs_v2.zw);
            vec2 corner = (p - vs_v1.xy) / vs_v1.zw;
            if (src.x >= 65536.0)
            {
                src.x -= 65536.0;
                corner = corner.yx;
            }
            v_uv = (src.xy + corner * src.zw) / vs_uniforms_vec4[1].xy;
            v_color = vs_v3 / 255.0;
            gl_Position = toClip(p, vs_uniforms_vec4[0].xy);
        }
        """;

    const string SpritePS = Header + """
        uniform sampler2D ps_s0;
        varying vec2 v_uv;
        varying vec4 v_color;
        void main()
        {
            gl_FragColor = texture2D(ps_s0, v_uv) * v_color;
        }
        """;

    // The unit quad covers the (W+1)x(H+1) map texture, 32 px per texel divided by the scaling, from OffsetAdjustment.
    const string InfluenceVS = VertexHeader + """
        uniform vec4 vs_uniforms_vec4[5]; // ViewportSize, MipLerpAndScaling, OffsetAdjustment, MapSize, Clip
        attribute vec4 vs_v0;
        varying vec2 v_mapPixel;
        varying vec4 v_mapSize;
        varying float v_mipLerp;
        void main()
        {
            vec4 clip = vs_uniforms_vec4[4];
            vec2 p = vs_uniforms_vec4[2].xy + vs_v0.xy * vs_uniforms_vec4[3].xy * 32.0 / vs_uniforms_vec4[1].y;
            p = clamp(p, clip.xy, clip.xy + clip.zw);
            v_mapPixel = (p - vs_uniforms_vec4[2].xy) * vs_uniforms_vec4[1].y;
            v_mapSize = vs_uniforms_vec4[3];
            v_mipLerp = vs_uniforms_vec4[1].x;
            gl_Position = toClip(p, vs_uniforms_vec4[0].xy);
        }
        """;

    // Each map texel is a grid corner holding the element ids of the 4 cells meeting there (GL_UNSIGNED_SHORT_4_4_4_4: a = bottom-left,
    // b = top-right, g = top-left, r = bottom-right). The element texture's weight, mirrored per quadrant and lerped between two
    // mips, blends the cells' palette colours.
    const string InfluencePS = Header + """
        uniform sampler2D ps_s0; // map
        uniform sampler2D ps_s1; // element texture, this mip
        uniform sampler2D ps_s2; // element texture, next mip
        uniform sampler2D ps_s3; // palette
        varying vec2 v_mapPixel;
        varying vec4 v_mapSize;
        varying float v_mipLerp;
        float weight(vec2 f)
        {
            return mix(texture2D(ps_s1, f).r, texture2D(ps_s2, f).r, v_mipLerp);
        }
        vec4 palette(float id)
        {
            return texture2D(ps_s3, vec2((id + 0.5) / 16.0, 0.5));
        }
        void main()
        {
            vec2 t = v_mapPixel / 32.0;
            vec2 texel = floor(t);
            vec2 f = t - texel;
            vec4 ids = floor(texture2D(ps_s0, (texel + 0.5) * v_mapSize.zw) * 15.0 + 0.5);
            float wTL = weight(f);
            float wTR = weight(vec2(1.0 - f.x, f.y));
            float wBL = weight(vec2(f.x, 1.0 - f.y));
            float wBR = weight(1.0 - f);
            vec4 color = wTL * palette(ids.g) + wTR * palette(ids.b) + wBL * palette(ids.a) + wBR * palette(ids.r);
            gl_FragColor = color / max(wTL + wTR + wBL + wBR, 0.0001);
        }
        """;

    public static void Write(string outDir)
    {
        WriteEffect(Path.Combine(outDir, "PrimitiveBatcherEffects.xnb"), 0x48570001, ["ViewportSize", "TextureSize"], [2, 2], [],
        [
            new(true, LineVS, [("vs_v0", Position, 0), ("vs_v1", TextureCoordinate, 0), ("vs_v2", TextureCoordinate, 1),
                ("vs_v3", TextureCoordinate, 2), ("vs_v4", Color, 0)], []),
            new(false, LinePS, [], []),
            new(true, RectVS, [("vs_v0", Position, 0), ("vs_v1", TextureCoordinate, 0), ("vs_v2", TextureCoordinate, 1),
                ("vs_v3", TextureCoordinate, 2), ("vs_v4", Color, 0), ("vs_v5", Color, 1), ("vs_v6", Color, 2)], []),
            new(false, RectPS, [], []),
            new(true, SpriteVS, [("vs_v0", TextureCoordinate, 0), ("vs_v1", TextureCoordinate, 1), ("vs_v2", TextureCoordinate, 2),
                ("vs_v3", TextureCoordinate, 3), ("vs_v4", TextureCoordinate, 4)], []),
            // No sampler is declared: ps_s0 defaults to unit 0, where PrimitiveBatcher binds the texture. A declared sampler would make
            // every Apply() rebind the (unset) TextureSampler parameter's null.
            new(false, SpritePS, [], []),
        ], "Primitive", [("Line", 0, 1), ("RoundedRectWithBorder", 2, 3), ("Sprite", 4, 5)]);

        // InfluenceGridControl binds its textures itself (after Apply); the samplers only assign the texture units and states.
        WriteEffect(Path.Combine(outDir, "InfluenceGridEffect.xnb"), 0x48570002,
            ["ViewportSize", "MipLerpAndScaling", "OffsetAdjustment", "MapSize", "Clip"], [2, 2, 2, 4, 4], ["Map", "Element", "NextElement", "Palette"],
        [
            new(true, InfluenceVS, [("vs_v0", Position, 0)], []),
            new(false, InfluencePS, [], [("ps_s0", 5, true), ("ps_s1", 6, false), ("ps_s2", 7, false), ("ps_s3", 8, true)]),
        ], "InfluenceGrid", [("Map", 0, 1)]);

        // Element texture and its mips: the weight of the top-left cell over a map texel, 1 in the texel's top-left part and 0 in the
        // others, with a smooth band around the texel's centre lines; the four mirrored weights sum to 1.
        static double Step(double t)
        {
            double s = Math.Clamp((t - 0.3) / 0.4, 0, 1);
            return s * s * (3 - 2 * s);
        }
        for (int mip = 0; mip <= 4; mip++)
        {
            int size = 32 >> mip;
            var rgba = new byte[size * size * 4];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    byte v = (byte)Math.Round(255 * Step(1 - (x + 0.5) / size) * Step(1 - (y + 0.5) / size));
                    rgba.AsSpan((y * size + x) * 4, 4).Fill(v);
                    rgba[(y * size + x) * 4 + 3] = 255;
                }
            Xnb.Write(Path.Combine(outDir, "InfluenceGridTexture" + (mip == 0 ? "" : "_mip" + mip) + ".xnb"),
                ["Microsoft.Xna.Framework.Content.Texture2DReader"], w =>
                {
                    w.Write7BitEncodedInt(1);
                    Xnb.Texture(w, size, size, rgba);
                });
        }
    }

    // One technique; one constant buffer (vs_uniforms_vec4) holding the float vector parameters, one register each; then the
    // Texture2D parameters the samplers refer to.
    static void WriteEffect(string path, int key, string[] vectors, int[] columns, string[] textures, Shader[] shaders,
        string technique, (string Name, int Vs, int Ps)[] passes)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write("MGFX"u8);
            w.Write((byte)10);
            w.Write((byte)0); // OpenGL
            w.Write(key);
            w.Write(1);
            w.Write("vs_uniforms_vec4");
            w.Write((short)(16 * vectors.Length));
            w.Write(vectors.Length);
            for (int i = 0; i < vectors.Length; i++)
            {
                w.Write(i);
                w.Write((ushort)(16 * i));
            }
            w.Write(shaders.Length);
            foreach (var s in shaders)
            {
                w.Write(s.Vertex);
                byte[] code = System.Text.Encoding.ASCII.GetBytes(s.Code);
                w.Write(code.Length);
                w.Write(code);
                w.Write((byte)s.Samplers.Length);
                foreach (var (name, param, point) in s.Samplers)
                {
                    w.Write((byte)0); // 2D
                    w.Write((byte)(param - vectors.Length)); // texture slot
                    w.Write((byte)(param - vectors.Length)); // sampler slot
                    w.Write(true);
                    w.Write([1, 1, 1, 0, 0, 0, 0, (byte)(point ? 1 : 0)]); // Clamp, Clamp, Clamp, border colour, filter
                    w.Write(0); // max anisotropy
                    w.Write(0); // max mip level
                    w.Write(0f); // mip LOD bias
                    w.Write(name);
                    w.Write((byte)param);
                }
                w.Write((byte)(s.Vertex ? 1 : 0));
                if (s.Vertex)
                    w.Write((byte)0);
                w.Write((byte)s.Attributes.Length);
                foreach (var (name, usage, index) in s.Attributes)
                {
                    w.Write(name);
                    w.Write(usage);
                    w.Write(index);
                    w.Write((short)0);
                }
            }
            w.Write(vectors.Length + textures.Length);
            for (int i = 0; i < vectors.Length; i++)
            {
                w.Write([1, 3]); // Vector, Single
                w.Write(vectors[i]);
                w.Write("");
                w.Write(0); // annotations
                w.Write([1, (byte)columns[i]]);
                w.Write(0); // elements
                w.Write(0); // struct members
                for (int c = 0; c < columns[i]; c++)
                    w.Write(0f);
            }
            foreach (var name in textures)
            {
                w.Write([3, 7]); // Object, Texture2D
                w.Write(name);
                w.Write("");
                w.Write(0);
                w.Write([0, 0]);
                w.Write(0);
                w.Write(0);
            }
            w.Write(1);
            w.Write(technique);
            w.Write(0);
            w.Write(passes.Length);
            foreach (var (name, vs, ps) in passes)
            {
                w.Write(name);
                w.Write(0);
                w.Write(vs);
                w.Write(ps);
                w.Write([0, 0, 0]); // no blend, depth-stencil or rasterizer state
            }
            w.Write("MGFX"u8);
        }
        byte[] effect = ms.ToArray();
        Xnb.Write(path, ["Microsoft.Xna.Framework.Content.EffectReader"], w =>
        {
            w.Write7BitEncodedInt(1);
            w.Write(effect.Length);
            w.Write(effect);
        });
    }
}
