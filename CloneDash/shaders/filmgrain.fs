/* Film grain: noise that changes with uTime, and the scratch and dust textures (when bound)
 * laid over the frame, shifted each frame; all by uStrength. */
#version 330
in vec2 fragTexCoord;
in vec4 fragColor;
uniform sampler2D texture0;
uniform sampler2D uScratchesTex;
uniform sampler2D uDustTex;
uniform vec4 colDiffuse;
uniform float uTime;
uniform float uStrength;
out vec4 finalColor;

float hash(vec2 p)
{
    return fract(sin(dot(p, vec2(12.9898, 78.233))) * 43758.5453);
}

void main()
{
    vec4 c = texture(texture0, fragTexCoord) * colDiffuse * fragColor;
    float grain = hash(gl_FragCoord.xy + fract(uTime) * 100.0) - 0.5;
    vec3 rgb = c.rgb + grain * 0.25 * uStrength;
    vec4 scratches = texture(uScratchesTex, fragTexCoord + vec2(fract(uTime * 7.0), 0.0));
    vec4 dust = texture(uDustTex, fragTexCoord + vec2(fract(uTime * 3.0), fract(uTime * 5.0)));
    rgb = mix(rgb, scratches.rgb, scratches.a * uStrength);
    rgb = mix(rgb, dust.rgb, dust.a * uStrength);
    finalColor = vec4(clamp(rgb, 0.0, 1.0), c.a);
}
