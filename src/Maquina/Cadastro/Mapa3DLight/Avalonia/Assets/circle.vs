// Point circles: one quad each in map units, with uv 0..1 across it.
layout(location = 0) in vec2 v_position;
layout(location = 1) in vec2 v_uv;
layout(location = 2) in float v_sensor;

uniform mat4 uv_projectionView;

out vec2 f_uv;
out float f_sensor;

void main()
{
    f_uv = v_uv;
    f_sensor = v_sensor;
    gl_Position = uv_projectionView * vec4(v_position, 0.0, 1.0);
}
