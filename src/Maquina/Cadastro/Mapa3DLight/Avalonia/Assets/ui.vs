// Renderer2D: batched rects in world or screen units, coloured and textured per vertex.
layout(location = 0) in vec3 v_position;
layout(location = 1) in vec4 v_color;
layout(location = 2) in vec2 v_texCoord;
layout(location = 3) in int v_textureID;

uniform mat4 uv_projectionView;
uniform mat4 uv_transform;

out vec4 f_color;
out vec2 f_texCoord;
flat out int f_textureID;

void main()
{
    f_color = v_color;
    f_texCoord = v_texCoord;
    f_textureID = v_textureID;
    gl_Position = uv_projectionView * uv_transform * vec4(v_position, 1.0);
}
