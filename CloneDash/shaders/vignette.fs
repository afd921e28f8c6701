/* Vignette: the frame's edges darkened toward black by uStrength (0..1). */
#version 330
in vec2 fragTexCoord;
in vec4 fragColor;
uniform sampler2D texture0;
uniform vec4 colDiffuse;
uniform float uStrength;
out vec4 finalColor;

void main()
{
    vec4 c = texture(texture0, fragTexCoord) * colDiffuse * fragColor;
    float edge = smoothstep(0.25, 0.75, distance(fragTexCoord, vec2(0.5)));
    finalColor = vec4(c.rgb * (1.0 - edge * clamp(uStrength, 0.0, 1.0)), c.a);
}
