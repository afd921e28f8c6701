/* Styled HUD text: the text image tinted by the vertex colour, desaturated by desaturate, and
 * darkened by darken below splitY (0..1 of the height from the top). */
#version 330
in vec2 fragTexCoord;
in vec4 fragColor;
uniform sampler2D texture0;
uniform vec4 colDiffuse;
uniform float darken;
uniform float desaturate;
uniform float splitY;
out vec4 finalColor;

void main()
{
    vec4 c = texture(texture0, fragTexCoord) * colDiffuse * fragColor;
    float grey = dot(c.rgb, vec3(0.299, 0.587, 0.114));
    vec3 rgb = mix(c.rgb, vec3(grey), desaturate);
    // The image is upside down: V is 1 at the top.
    if (1.0 - fragTexCoord.y > splitY)
        rgb *= 1.0 - darken;
    finalColor = vec4(rgb, c.a);
}
