// The first legend range that holds the sensor value gives the colour; none gives a neutral grey.
precision highp float;

struct Range
{
    vec4 color;
    float min;
    float max;
};

uniform Range ranges[32];
uniform int count;

in float f_sensor;

out vec4 o_color;

void main()
{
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
