/* Chromatic aberration: red and blue sampled uOffset (a fraction of the width) to either side. */
#version 330
in vec2 fragTexCoord;
in vec4 fragColor;
uniform sampler2D texture0;
uniform vec4 colDiffuse;
uniform float uOffset;
out vec4 finalColor;

void main()
{
    vec2 offset = vec2(uOffset, 0.0);
    vec4 c = texture(texture0, fragTexCoord);
    float r = texture(texture0, fragTexCoord + offset).r;
    float b = texture(texture0, fragTexCoord - offset).b;
    finalColor = vec4(r, c.g, b, c.a) * colDiffuse * fragColor;
}
