/* Mosaic: the frame in square blocks uStrength of its width wide (uResolution in pixels). */
#version 330
in vec2 fragTexCoord;
in vec4 fragColor;
uniform sampler2D texture0;
uniform vec4 colDiffuse;
uniform float uStrength;
uniform vec2 uResolution;
out vec4 finalColor;

void main()
{
    vec2 block = max(vec2(uStrength * uResolution.x), vec2(1.0)) / uResolution;
    vec2 uv = (floor(fragTexCoord / block) + 0.5) * block;
    finalColor = texture(texture0, uv) * colDiffuse * fragColor;
}
