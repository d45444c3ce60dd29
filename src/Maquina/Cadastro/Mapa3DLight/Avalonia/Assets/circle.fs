// The quad's corners fall outside the unit circle and are discarded; the colour is found as for
// polygons.
precision highp float;

struct Range
{
    vec4 color;
    float min;
    float max;
};

uniform Range ranges[32];
uniform int count;

in vec2 f_uv;
in float f_sensor;

out vec4 o_color;

void main()
{
    vec2 offset = f_uv * 2.0 - 1.0;
    if (dot(offset, offset) > 1.0)
        discard;

    o_color = vec4(0.5, 0.5, 0.5, 1.0);
    for (int i = 0; i < count; i++)
    {
        if (f_sensor >= ranges[i].min && f_sensor <= ranges[i].max)
        {
            o_color = ranges[i].color;
            break;
        }
    }
}
