// Worked-area polygons in map units; the sensor value goes on to the legend lookup.
layout(location = 0) in vec2 v_position;
layout(location = 1) in float v_sensor;

uniform mat4 uv_projectionView;

out float f_sensor;

void main()
{
    f_sensor = v_sensor;
    gl_Position = uv_projectionView * vec4(v_position, 0.0, 1.0);
}
