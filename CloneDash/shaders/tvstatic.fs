/* TV static: grey noise in 2-pixel cells (uResolution in pixels), changing with uTime, over
 * most of the frame, with a rolling bright band. */
#version 330
in vec2 fragTexCoord;
in vec4 fragColor;
uniform sampler2D texture0;
uniform vec4 colDiffuse;
uniform float uTime;
uniform vec2 uResolution;
out vec4 finalColor;

float hash(vec2 p)
{
    return fract(sin(dot(p, vec2(12.9898, 78.233))) * 43758.5453);
}

void main()
{
    vec4 c = texture(texture0, fragTexCoord) * colDiffuse * fragColor;
    vec2 cell = floor(fragTexCoord * uResolution / 2.0);
    float noise = hash(cell + floor(uTime * 30.0) * 17.0);
    float band = 0.15 * smoothstep(0.9, 1.0, sin(fragTexCoord.y * 6.0 - uTime * 4.0));
    finalColor = vec4(mix(c.rgb, vec3(noise + band), 0.8), 1.0);
}
