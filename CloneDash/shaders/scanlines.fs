/* Scanlines: every other pair of pixel rows darkened by uStrength, rolling with uTime. */
#version 330
in vec2 fragTexCoord;
in vec4 fragColor;
uniform sampler2D texture0;
uniform vec4 colDiffuse;
uniform float uTime;
uniform float uStrength;
out vec4 finalColor;

void main()
{
    vec4 c = texture(texture0, fragTexCoord) * colDiffuse * fragColor;
    float line = 0.5 + 0.5 * sin((gl_FragCoord.y + uTime * 60.0) * 1.5708);
    finalColor = vec4(c.rgb * (1.0 - uStrength * line), c.a);
}
