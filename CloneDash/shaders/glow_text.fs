/* Glowing HUD text: the styled text (darken, desaturate, splitY) over a glow of its own shape,
 * sampled glowOffset (a fraction of the image) around each point; the glow is full at glowInner
 * coverage and gone at glowOuter, raised to glowPower. */
#version 330
in vec2 fragTexCoord;
in vec4 fragColor;
uniform sampler2D texture0;
uniform vec4 colDiffuse;
uniform float darken;
uniform float desaturate;
uniform float splitY;
uniform float glowOffset;
uniform float glowInner;
uniform float glowOuter;
uniform float glowPower;
out vec4 finalColor;

void main()
{
    vec4 c = texture(texture0, fragTexCoord) * colDiffuse * fragColor;
    float grey = dot(c.rgb, vec3(0.299, 0.587, 0.114));
    vec3 rgb = mix(c.rgb, vec3(grey), desaturate);
    if (1.0 - fragTexCoord.y > splitY)
        rgb *= 1.0 - darken;

    float coverage = 0.0;
    for (int i = 0; i < 8; i++)
    {
        float angle = float(i) * 0.785398;
        coverage += texture(texture0, fragTexCoord + vec2(cos(angle), sin(angle)) * glowOffset).a;
    }
    coverage /= 8.0;
    float glow = pow(clamp((coverage - glowOuter) / max(glowInner - glowOuter, 0.0001), 0.0, 1.0), max(glowPower, 0.0001));
    vec3 glowColor = fragColor.rgb * colDiffuse.rgb;
    finalColor = vec4(mix(glowColor, rgb, c.a), max(c.a, glow * fragColor.a));
}
