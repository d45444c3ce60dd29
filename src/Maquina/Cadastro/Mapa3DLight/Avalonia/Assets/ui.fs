// Sampler arrays take only constant indices, so the batch's texture slot is picked by a switch.
precision highp float;

in vec4 f_color;
in vec2 f_texCoord;
flat in int f_textureID;

uniform sampler2D uf_textures[16];

out vec4 o_color;

vec4 SampleSlot()
{
    switch (f_textureID)
    {
        case 0: return texture(uf_textures[0], f_texCoord);
        case 1: return texture(uf_textures[1], f_texCoord);
        case 2: return texture(uf_textures[2], f_texCoord);
        case 3: return texture(uf_textures[3], f_texCoord);
        case 4: return texture(uf_textures[4], f_texCoord);
        case 5: return texture(uf_textures[5], f_texCoord);
        case 6: return texture(uf_textures[6], f_texCoord);
        case 7: return texture(uf_textures[7], f_texCoord);
        case 8: return texture(uf_textures[8], f_texCoord);
        case 9: return texture(uf_textures[9], f_texCoord);
        case 10: return texture(uf_textures[10], f_texCoord);
        case 11: return texture(uf_textures[11], f_texCoord);
        case 12: return texture(uf_textures[12], f_texCoord);
        case 13: return texture(uf_textures[13], f_texCoord);
        case 14: return texture(uf_textures[14], f_texCoord);
        case 15: return texture(uf_textures[15], f_texCoord);
    }
    return vec4(1.0);
}

void main()
{
    o_color = f_color * SampleSlot();
}
